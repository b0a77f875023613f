/*
 * Marks a request to synchronize labware files; it carries nothing but the id of its source task.
 */
using Flash.DataModel.Database.Enums;
using Flash.DataModel.Suite;
using Flash.Storages.Entities.Models;

namespace Flash.Storages.Entities.LegacyModel;

public sealed class FlashLabwareFilesSynchronization : FlashTaskParamBase,
    IFlashLabwareFilesSynchronization
{
    public void Dispose()
    {
    }

    /// <summary>
    /// Returns true only for a non-null SyncLabwareFilesFromTC task, setting output to a fresh
    /// instance with that task's id.
    /// </summary>
    public new static bool TryParse(SynchronizationTask input, ref IFlashTaskParam output)
    {
        if (input == null)
        {
            return false;
        }

        if (input.SynchronizationActivity != SynchronizationActivityEnum.SyncLabwareFilesFromTC)
        {
            return false;
        }

        output = new FlashLabwareFilesSynchronization();
        output.SetId(input.Id);

        return true;
    }
}
