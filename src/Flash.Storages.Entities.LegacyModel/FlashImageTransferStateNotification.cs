/*
 * A notification about image transfer for a plate, carrying the barcode and a status stored as its
 * enum name. The constructor accepts four transfer and completion statuses. TryParse maps only the
 * two held in the static array and returns false for any other status.
 */
using System;
using System.Linq;
using Flash.DataModel.Database.Enums;
using Flash.DataModel.Suite;
using Flash.Storages.Entities.Models;

namespace Flash.Storages.Entities.LegacyModel;

public sealed class FlashImageTransferStateNotification : FlashNotification,
    IFlashImageTransferStateNotification
{
    /// <summary>
    /// The constructor also allows ImagesTransferStarted and ImagesTransferCompleted beyond these.
    /// </summary>
    private static readonly NotificationStatus[] notificationStatuses = new[]
    {
        NotificationStatus.ImageTransferCompleted, NotificationStatus.ProtocolCompleted
    };

    public FlashImageTransferStateNotification(string plateUuid, int runStepIdx, int runStepProgress,
        DateTime timestamp, NotificationStatus notification, string barcode) : base(plateUuid, runStepIdx,
        runStepProgress, timestamp)
    {
        if (!notificationStatuses.Contains(notification) && notification is not (NotificationStatus.ImagesTransferStarted or NotificationStatus.ImagesTransferCompleted))
            throw new ArgumentException("Incorrect status of ImagingNotification");

        Notification = notification.ToString();
        Barcode = barcode;
    }

    public string Barcode { get; }
    /// <summary>
    /// Parses the stored name back, so it is true only for ProtocolCompleted.
    /// </summary>
    public bool IsCompleted => Enum.Parse<NotificationStatus>(Notification) == NotificationStatus.ProtocolCompleted;

    public new static bool TryParse(SynchronizationTask input, ref IFlashTaskParam output)
    {
        // A null input or a non-Notification activity gives false.
        if (input is not { SynchronizationActivity: SynchronizationActivityEnum.Notification })
            return false;

        //ImageTrasferState can only accept 2 notification state: ProtocolCompleted, ImageTransferCompleted
        var notificationStatus = Enum.Parse<NotificationStatus>(input.Notification.Status);
        // Enum.Parse above throws on a status string that names no enum member, so only known
        // statuses reach this check.
        if (!notificationStatuses.Contains(notificationStatus))
            return false;

        // Counter becomes the run step progress, and the creation time is converted to local time.
        output = new FlashImageTransferStateNotification(input.FlashPlate.PlateUuid,
            input.RunStepId, input.Counter,
            input.CreatedDate.LocalDateTime, notificationStatus, input.FlashPlate.PlateBarcode);
        output.SetId(input.Id);
        return true;
    }
}
