using MediatR;

namespace Flash.Infrastructure.Messaging.Abstractions
{
    /// <summary>
    /// Handles a request published on <see cref="IMessageBus"/> and answers it with a <typeparamref name="TResponse"/>.
    /// </summary>
    public interface IMessageWithResponseHandler<in TRequest, TResponse> : IRequestHandler<TRequest, TResponse>
        where TRequest : IRequest<TResponse>
    {
    }
}
