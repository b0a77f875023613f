using MediatR;

namespace Flash.Infrastructure.Messaging.Abstractions
{
    /// <summary>
    /// Marks a handler of a message published on <see cref="IMessageBus"/>; MediatR calls it through
    /// <see cref="INotificationHandler{TNotification}"/>.
    /// </summary>
    public interface IMessageHandler<in TMessage> where TMessage : INotification
    {
    }
}
