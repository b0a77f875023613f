using System;
using System.Linq;
using Flash.DataModel.Database.Enums;
using Flash.DataModel.Suite;
using Flash.Storages.Entities.Models;

namespace Flash.Storages.Entities.LegacyModel;

public sealed class FlashImageTransferStateNotification : FlashNotification,
    IFlashImageTransferStateNotification
{
    private static readonly NotificationStatus[] notificationStatuses = new[]
    {
        NotificationStatus.ImageTransferCompleted, NotificationStatus.ProtocolCompleted
    };

    public FlashImageTransferStateNotification(string uuid, int runStepId, int counter,
        DateTime creationDate, NotificationStatus status, string barcode) : base(uuid, runStepId,
        counter, creationDate)
    {
        if (!notificationStatuses.Contains(status))
            throw new ArgumentException("Incorrect status of ImagingNotification");

        Notification = status.ToString();
        Barcode = barcode;
    }

    public string Barcode { get; }
    public bool IsCompleted => Enum.Parse<NotificationStatus>(Notification) == NotificationStatus.ProtocolCompleted;

    public new static bool TryParse(SynchronizationTask input, ref IFlashTaskParam output)
    {
        if (input is not { SynchronizationActivity: SynchronizationActivityEnum.Notification })
            return false;

        //ImageTrasferState can only accept 2 notification state: ProtocolCompleted, ImageTransferCompleted
        var notificationStatus = Enum.Parse<NotificationStatus>(input.Notification.Status);
        if (!notificationStatuses.Contains(notificationStatus))
            return false;

        output = new FlashImageTransferStateNotification(input.FlashPlate.PlateUuid,
            input.RunStepId, input.Counter,
            input.CreatedDate.LocalDateTime, notificationStatus, input.FlashPlate.PlateBarcode);
        output.SetId(input.Id);
        return true;
    }
}
