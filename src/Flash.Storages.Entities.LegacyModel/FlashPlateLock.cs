/*
 * Represents a request to lock or unlock a plate for upload, storing the plate uuid and which of
 * the two was asked.
 */
using Flash.DataModel.Database.Enums;
using Flash.DataModel.Suite;
using Flash.Storages.Entities.Models;

namespace Flash.Storages.Entities.LegacyModel;

public class FlashPlateLock : FlashTaskParamBase, IFlashPlateLock
{
    public FlashPlateLock()
    {
    }

    public FlashPlateLock(string uuid, int syncActivity)
    {
        Uuid = uuid;
        // Casts the raw number to the enum without checking its range.
        SyncActivity = (SynchronizationActivityEnum)syncActivity;
    }

    public string Uuid { get; set; }
    public SynchronizationActivityEnum SyncActivity { get; set; }

    public void Dispose()
    {
    }

    /// <summary>
    /// Matches only LockPlateToUpload and UnlockPlateToUpload. The activity round-trips through int
    /// into SyncActivity, so the instance records the direction. FlashPlate must be non-null.
    /// </summary>
    public new static bool TryParse(SynchronizationTask input, ref IFlashTaskParam output)
    {
        if (input == null) return false;

        if (input.SynchronizationActivity == SynchronizationActivityEnum.LockPlateToUpload ||
            input.SynchronizationActivity == SynchronizationActivityEnum.UnlockPlateToUpload)
        {
            output = new FlashPlateLock(
                input.FlashPlate.PlateUuid,
                (int)input.SynchronizationActivity);
            output.SetId(input.Id);
            return true;
        }

        return false;
    }
}
