using MediatR;

namespace Flash.Infrastructure.Messaging.Abstractions.Messages
{
    /// <summary>
    /// A request sent through the message bus that its handler answers with a <typeparamref name="TResponse"/>.
    /// </summary>
    public interface IRequestWithResponseMessage<out TResponse> : IRequest<TResponse>
    {
    }
}
