using MediatR;

namespace Flash.Infrastructure.Messaging.Abstractions.Messages
{
    /// <summary>
    /// Published when the progress of a run changed, so that the time estimations are computed again.
    /// </summary>
    public sealed class ProgressChangedMessage : INotification
    {
    }
}
