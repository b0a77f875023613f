/*
 * Carries a plate's serialized profile for publishing, built either from a query row's
 * ProfileDetail or from the first plate task of a synchronization task.
 */
using System.Linq;
using Flash.DataModel.Database.Enums;
using Flash.DataModel.Database.Interface;
using Flash.DataModel.Suite;
using Flash.Storages.Entities.Models;

namespace Flash.Storages.Entities.LegacyModel;

public class FlashPlateToUpload : FlashTaskParamBase, IFlashPlateToUpload
{
    /// <summary>
    /// The parameterless form starts with an empty string rather than null.
    /// </summary>
    public FlashPlateToUpload()
    {
        SerializedString = "";
    }

    public FlashPlateToUpload(string serializedString)
    {
        SerializedString = serializedString;
    }


    public string SerializedString { get; set; }

    public void Dispose()
    {
    }

    public static bool TryParse(ISynchronizationQuery input, ref IFlashTaskParam output)
    {
        if (input is null)
        {
            return false;
        }
        
        // Compares the numeric activity id with the enum member's GetHashCode result.
        if (input.SynchronizationActivityId != SynchronizationActivityEnum.PublishPlateToUpload.GetHashCode())
        {
            return false;
        }

        output = new FlashPlateToUpload(input.ProfileDetail);
        output.SetId(input.Id);
        return true;
    }
    
    public static bool TryParse(SynchronizationTask input, ref IFlashTaskParam output)
    {
        if (input == null)
        {
            return false;
        }

        if (input.SynchronizationActivity != SynchronizationActivityEnum.PublishPlateToUpload)
        {
            return false;
        }

        // A missing plate or task collection yields a null string, while an empty collection makes
        // First throw.
        output = new FlashPlateToUpload(input.FlashPlate?.PlateTasks?.First().ProfileDetail);
        output.SetId(input.Id);

        return true;
    }
}
