using Flash.DataModel.Database.Interface;
using Flash.DataModel.Suite;

namespace Flash.Storages.Entities.Repositories.Interfaces;

/// <summary>
/// Represents read operations on queued flash tasks. Unlike the other repositories here, these
/// members are synchronous and return Flash.DataModel interfaces rather than storage entities.
/// </summary>
public interface IFlashTaskRepository
{
    /// <summary>
    /// Retrieves all the tasks for uploading images in the queue
    /// </summary>
    IEnumerable<IFlashImageToUpload> GetAllQueuedImageFlashTasks();

    /// <summary>
    /// Retrieves all the tasks that were not yet uploaded to the server
    /// </summary>
    IEnumerable<IFlashTaskParam> GetAllQueuedTasksWithoutAuditTrail();

    /// <summary>
    /// Retrieves only the queued tasks for AuditTrail that were stored in the database
    /// </summary>
    IEnumerable<IFlashTaskParam> GetOnlyAuditTrailQueuedTasks();

    /// <summary>
    /// Check whether or not their are unlock plate task in queue for the provided uuid
    /// </summary>
    bool HasPendingUnlockTasks(string uuid);
}
