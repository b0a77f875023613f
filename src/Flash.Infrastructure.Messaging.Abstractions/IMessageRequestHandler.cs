using MediatR;

namespace Flash.Infrastructure.Messaging.Abstractions
{
    /// <summary>
    /// Handles a request published on <see cref="IMessageBus"/> that has no answer.
    /// </summary>
    public interface IMessageRequestHandler<in TRequest> : IRequestHandler<TRequest>
        where TRequest : IRequest
    {
    }
}
