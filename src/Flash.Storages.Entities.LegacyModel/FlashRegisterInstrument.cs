/*
 * Marks a request to register the instrument; it holds only the id of its source task.
 */
using Flash.DataModel.Database.Enums;
using Flash.DataModel.Suite;
using Flash.Storages.Entities.Models;

namespace Flash.Storages.Entities.LegacyModel;

public sealed class FlashRegisterInstrument : FlashTaskParamBase, IFlashRegisterInstrument
{
    public void Dispose()
    {
    }

    /// <summary>
    /// Returns true and a new instance only for a non-null RegisterInstrument task.
    /// </summary>
    public new static bool TryParse(SynchronizationTask input, ref IFlashTaskParam output)
    {
        if (input == null)
        {
            return false;
        }

        if (input.SynchronizationActivity != SynchronizationActivityEnum.RegisterInstrument)
        {
            return false;
        }

        output = new FlashRegisterInstrument();
        output.SetId(input.Id);

        return true;
    }
}
