using Flash.DataModel.Database.Enums;
using Flash.DataModel.Suite;

namespace Flash.Storages.Entities.Services.Interfaces;

/// <summary>
/// Service to handle all database related actions for a flash plate.
/// </summary>
public interface IFlashPlateManagementService
{
    /// <summary>
    /// Creates a list of synchronization tasks of type RemovePlateExperiment for each purged plate experiment in the range defined.
    /// </summary>
    Task<IEnumerable<int>> CreatePlateExperimentCleanUpSynchronizationTasksAsync();

    /// <summary>
    /// Creates a plate object and loads into FlashPlate table, and add tasks to the FlashPlateTask table queued for execution.
    /// In case of debug flag is true creates a plateobject, a Task History object and a Synchronization Task object.
    /// </summary>
    Task<int> CreatePlateObjectsChainAsync(
        SynchronizationActivityEnum task,
        string path,
        string plateUuid,
        string plateBarcode,
        int runStepId,
        string parameter4,
        string status,
        int error,
        int estimatedRemainingRunDuration,
        int estimatedRemainingStepDuration,
        string userName,
        SynchronizationStatusEnum synchStatus = SynchronizationStatusEnum.Processed,
        bool isDebug = false,
        StateChangeEnum changeReason = StateChangeEnum.ScriptRun
    );

    /// <summary>
    /// Updates tasks status to skipped for a list of canceled runsteps concerning a plate.
    /// </summary>
    Task MarkRunStepsAsCancelled(string uuid, string barcode, IEnumerable<int> canceledRunStepsIndex);

    /// <summary>
    /// Saves the plate experiment described by plateInfo, recorded against instrumentID and
    /// userName. It takes the whole FlashPlateInfo rather than the separate uuid, barcode and run
    /// step values that CreatePlateObjectsChainAsync takes. It returns an int, as the repository
    /// Create methods do.
    /// </summary>
    Task<int> SavePlateExperimentAsync(FlashPlateInfo plateInfo, string instrumentID, string userName);
}
