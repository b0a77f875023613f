using MediatR;

namespace Flash.Infrastructure.Messaging.Abstractions.Messages
{
    /// <summary>
    /// A request sent through the message bus that its handler answers with no value.
    /// </summary>
    public interface IRequestMessage : IRequest
    {
    }
}
