using Flash.DataModel.Database.Enums;
using Flash.Storages.Entities.Models;

namespace Flash.Storages.Entities.Repositories.Interfaces;

/// <summary>
/// Represents the operations available on Synchronization information stored on the database.
/// </summary>
public interface ISynchronizationTaskRepository
{
    /// <summary>
    /// Tests if there are synchronization tasks in queue or processed that are neither an Unlock nor ChangeState activity type for a specific plate.
    /// </summary>
    Task<bool> AnyTasksBesideUnlockLeftInQueueAsync(string plateUuid);

    /// <summary>
    /// Changes the SynchronizationTask sync status in the database.
    /// </summary>
    Task<int> ChangeStateAsync(int id, SynchronizationStatusEnum syncStatus);

    /// <summary>
    /// Creates a SynchronizationTask entity in the database.
    /// </summary>
    /// <param name="syncTask">Entity to Create.</param>
    Task<SynchronizationTask?> CreateAsync(SynchronizationTask syncTask);

    /// <summary>
    /// Gets a list of SynchronizationTasks that are related to uploading image files.
    /// </summary>
    Task<IReadOnlyList<SynchronizationTask>> GetAllQueuedImageSynchronizationTasksAsync();

    /// <summary>
    /// Gets a count of SynchronizationTasks that were cancelled that are related to uploading/downloading image files.
    /// </summary>
    Task<int> GetCancelledImageTransferCountAsync(int flashPlateId, int runStepId);

    /// <summary>
    /// Returns the most recently created locking related SynchronizationTask (Unlock, RobotUnlockRelease or UnlockAndAddToolRelease) that is not yet uploaded.
    /// </summary>
    Task<SynchronizationTask?> GetLastQueuedLockRelatedTaskAsync(string plateUuid);

    /// <summary>
    /// Gets a SynchronizationTask queued tasks with Unlock activity type and creation date in ascending order for audit trail.
    /// </summary>
    IOrderedQueryable<SynchronizationTask> GetPlateUnlockQueueTasksAsync();

    /// <summary>
    /// Gets a count of SynchronizationTasks that were processed that are related to uploading/downloading image files.
    /// </summary>
    Task<int> GetProcessedImageTransferCountAsync(int flashPlateId, int runStepId);

    /// <summary>
    /// Gets a list of SynchronizationTasks that were already processed and that have not been purged.
    /// </summary>
    Task<IReadOnlyList<SynchronizationTask>> GetProcessedTasksAsync();

    /// <summary>
    /// Gets a list of SynchronizationTasks that are related to audit trail records with a limit.
    /// </summary>
    Task<IReadOnlyList<SynchronizationTask>> GetQueuedTasksForAuditTrailAsync(int maxEntries);

    /// <summary>
    /// Gets a list of SynchronizationTasks that are NOT related to audit trail records with a limit.
    /// </summary>
    Task<IReadOnlyList<SynchronizationTask>> GetQueuedTasksWithoutAuditTrailAsync(int maxEntries);

    /// <summary>
    /// Gets a count of SynchronizationTasks that are related to the scheduled support package upload.
    /// </summary>
    Task<int> GetScheduledSupportPackageUploadTasksCountAsync();

    /// <summary>
    /// Gets a list of SynchronizationTasks id that were not yet processed for a specific activity type.
    /// </summary>
    Task<IReadOnlyList<int>> GetUnprocessedTasksIdsAsync(SynchronizationActivityEnum activityType);

    /// <summary>
    /// Gets a list of SynchronizationTasks that are unpurged.
    /// </summary>
    Task<IReadOnlyList<SynchronizationTask>> GetUnpurgedTasksAsync();

    /// <summary>
    /// Removes the old processed tasks data from the database.
    /// </summary>
    /// <param name="rangeOfDays">The amount in days of task data to be retained.</param>
    Task<int> RemoveOldPurgedTasksAsync(int rangeOfDays, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates/increments the counter column.
    /// </summary>
    Task<int> UpdateCounterAsync(int id);

    /// <summary>
    /// Updates notification column on SynchronizationTaks.
    /// </summary>
    /// <param name="syncTask">SynchronizationTask to update.</param>
    Task<int> UpdateNotificationOnSynchronizationTaskAsync(SynchronizationTask syncTask);

    /// <summary>
    /// Tests if there is a plate unlock queued tasks for the given plate uuid.
    /// </summary>
    bool HasPlateUnlockOrQueuedTasks(string plateUuid);

    /// <summary>
    /// Gets user queue for which all tasks are necessary to create plate experiment for audit trail after restart.
    /// </summary>
    Task<IReadOnlyList<int>> GetUnfinishedPlateExperimentAsync();

    /// <summary>
    /// Gets a list of SynchronizationTasks filtered by the received Ids list.
    /// </summary>
    Task<IReadOnlyList<SynchronizationTask>> GetSynchronizationTasksByIdAsync(IEnumerable<int> syncTaskIds);
}
