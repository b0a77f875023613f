/*
 * Stores a notification's error code, remaining run and step estimates, status text and the
 * synchronization task it belongs to.
 */
using System.Diagnostics.CodeAnalysis;

namespace Flash.Storages.Entities.Models;

[ExcludeFromCodeCoverage]
public class Notification
{
    public int Error { get; set; }
    public int EstimatedRemainingRunDuration { get; set; }
    public int EstimatedRemainingStepDuration { get; set; }
    public int Id { get; set; }
    public int? SynchronizationTaskId { get; set; }
    /// <summary>
    /// Must name a NotificationStatus member for FlashImageTransferStateNotification.TryParse,
    /// since Enum.Parse throws otherwise.
    /// </summary>
    public string Status { get; set; }
    public string UserId { get; set; }
    public virtual SynchronizationTask SynchronizationTask { get; set; }

    public override string ToString()
    {
        // The linked task's text does not print the notification back, so the call does not loop.
        return
            $@"{nameof(Id)}: {Id}, {nameof(Error)}: {Error}, {nameof(EstimatedRemainingRunDuration)}: {EstimatedRemainingRunDuration}, {nameof(EstimatedRemainingStepDuration)}: {EstimatedRemainingStepDuration}, {nameof(Status)}: {Status}, {nameof(SynchronizationTask)}: {SynchronizationTask}";
    }
}
