/*
 * Keeps the queue of synchronization tasks in the database and answers the queries the Suite
 * synchronization needs on it. Most queries start from the Queued base query or from the
 * ImageTransfers helper. They narrow it with the static status and activity arrays, which the
 * query turns into membership tests, and order by Id so results come in creation order. Writers
 * find a task by key, change the tracked entity and save at once. All methods share the one
 * injected context.
 */
namespace Flash.Storages.Entities.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Flash.DataModel.Database.Enums;
    using Flash.DataModel.Suite;
    using Flash.Storages.Entities.Exceptions;
    using Flash.Storages.Entities.Models;
    using Flash.Storages.Entities.Repositories.Interfaces;
    using Microsoft.EntityFrameworkCore;

    /// <summary>
    /// The queue of the synchronization tasks for Suite. SQLite can neither order nor compare
    /// DateTimeOffset columns, so the tasks are ordered by Id (their creation order).
    /// </summary>
    public class SynchronizationTaskRepository : ISynchronizationTaskRepository
    {
        /// <summary>
        /// Statuses of the tasks still waiting to be sent to Suite.
        /// </summary>
        private static readonly SynchronizationStatusEnum[] QueuedStatuses =
        {
            SynchronizationStatusEnum.Queued,
            SynchronizationStatusEnum.CREATED,
            SynchronizationStatusEnum.Ready,
            SynchronizationStatusEnum.WaitingForProcess,
        };

        /// <summary>
        /// Statuses of the tasks given up.
        /// </summary>
        private static readonly SynchronizationStatusEnum[] CancelledStatuses =
        {
            SynchronizationStatusEnum.Canceled,
            SynchronizationStatusEnum.Failure,
            SynchronizationStatusEnum.Suite_ErrorUnknownTaskType,
        };

        /// <summary>
        /// Unlock activities. A queued one puts the plate in the unlock queue. Any one on a plate,
        /// whatever its state, marks the plate as done for GetUnfinishedPlateExperimentAsync.
        /// AnyTasksBesideUnlockLeftInQueueAsync ignores them.
        /// </summary>
        private static readonly SynchronizationActivityEnum[] UnlockActivities =
        {
            SynchronizationActivityEnum.UnlockPlate,
            SynchronizationActivityEnum.UnlockPlateToUpload,
            SynchronizationActivityEnum.UNLOCK_PLATE_EXPERIMENT,
        };

        /// <summary>
        /// The pending lock requests, the activities PlateSuiteService.TryGetPlateLockAsync decides by.
        /// </summary>
        private static readonly SynchronizationActivityEnum[] LockRelatedActivities =
        {
            SynchronizationActivityEnum.LockedRequestPending,
            SynchronizationActivityEnum.LockedExpendedRequestPending,
        };

        /// <summary>
        /// Activities counted as image transfers, both in the queued image list and in the per-step
        /// counts built on ImageTransfers.
        /// </summary>
        private static readonly SynchronizationActivityEnum[] ImageActivities =
        {
            SynchronizationActivityEnum.CreateImageToUpload,
            SynchronizationActivityEnum.UploadMicroscopyImage,
        };

        /// <summary>
        /// Activities counted by GetScheduledSupportPackageUploadTasksCountAsync, whether the
        /// package is still scheduled or already uploading.
        /// </summary>
        private static readonly SynchronizationActivityEnum[] SupportPackageActivities =
        {
            SynchronizationActivityEnum.ScheduledCreateSupportPackage,
            SynchronizationActivityEnum.SupportPackageUpload,
        };

        /// <summary>
        /// Notification statuses, stored as text, that mark a plate removed. Both spellings of the
        /// enum name are listed because the comparison is on the exact string.
        /// </summary>
        private static readonly string[] RemovedStatuses =
        {
            NotificationStatus.REMOVED.ToString(),
            NotificationStatus.Removed.ToString(),
        };

        /// <summary>
        /// Entities loaded through this context stay tracked by it, so changes made to them are
        /// written by the next SaveChangesAsync on the same context.
        /// </summary>
        private readonly FlashDbContext _dbContext;

        public SynchronizationTaskRepository(FlashDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Base query of waiting tasks. It builds a fresh query each time and runs nothing until a
        /// caller enumerates it.
        /// </summary>
        private IQueryable<SynchronizationTask> Queued =>
            _dbContext.SynchronizationTasks.Where(x => QueuedStatuses.Contains(x.SynchronizationStatus));

        /// <summary>
        /// Tasks with what the legacy task types read: the plate with its tasks, and the notification.
        /// </summary>
        private static IQueryable<SynchronizationTask> WithDetails(IQueryable<SynchronizationTask> tasks) =>
            tasks.Include(x => x.FlashPlate).ThenInclude(x => x.PlateTasks).Include(x => x.Notification);

        /// <summary>
        /// True when the plate still has work other than unlocking, counting tasks already
        /// Processed as well as queued ones. With a queued UnlockPlate and a Processed upload on
        /// the plate, the upload alone makes it true.
        /// </summary>
        public Task<bool> AnyTasksBesideUnlockLeftInQueueAsync(string plateUuid)
        {
            return _dbContext.SynchronizationTasks.AnyAsync(x =>
                x.FlashPlate.PlateUuid == plateUuid
                && !UnlockActivities.Contains(x.SynchronizationActivity)
                && (QueuedStatuses.Contains(x.SynchronizationStatus)
                    || x.SynchronizationStatus == SynchronizationStatusEnum.Processed));
        }

        public async Task<int> ChangeStateAsync(int id, SynchronizationStatusEnum syncStatus)
        {
            // FindAsync looks first at entities the context already tracks, then queries. An
            // unknown id throws before anything changes.
            SynchronizationTask task = await _dbContext.SynchronizationTasks.FindAsync(id)
                ?? throw new SynchronizationTaskChangeStateException($"No synchronization task with id {id}.");

            task.SynchronizationStatus = syncStatus;
            // Only a status outside the queue stamps ProcessedDate, so moving a task back into the
            // queue keeps its earlier date.
            if (!QueuedStatuses.Contains(syncStatus))
            {
                task.ProcessedDate = DateTimeOffset.UtcNow;
            }

            int affected = await _dbContext.SaveChangesAsync();
            // Entity Framework saves only changed values. Setting a queued status the task already
            // has therefore saves nothing and ends here with the exception.
            if (affected == 0)
            {
                throw new SynchronizationTaskChangeStateException($"Synchronization task {id} was not changed to {syncStatus}.");
            }

            return affected;
        }

        public async Task<SynchronizationTask?> CreateAsync(SynchronizationTask syncTask)
        {
            // The returned task is the same instance passed in, with its key filled by the save.
            await _dbContext.SynchronizationTasks.AddAsync(syncTask);
            await _dbContext.SaveChangesAsync();
            return syncTask;
        }

        public async Task<IReadOnlyList<SynchronizationTask>> GetAllQueuedImageSynchronizationTasksAsync()
        {
            // Loads the details and returns every waiting image task, oldest first, with no limit
            // on the count.
            return await WithDetails(Queued.Where(x => ImageActivities.Contains(x.SynchronizationActivity)))
                .OrderBy(x => x.Id)
                .ToListAsync();
        }

        public Task<int> GetCancelledImageTransferCountAsync(int flashPlateId, int runStepId)
        {
            // Image tasks of this plate and run step that were given up.
            // GetProcessedImageTransferCountAsync counts the rest, so the two always add up to all
            // image tasks of the step.
            return ImageTransfers(flashPlateId, runStepId)
                .CountAsync(x => CancelledStatuses.Contains(x.SynchronizationStatus));
        }

        public Task<SynchronizationTask?> GetLastQueuedLockRelatedTaskAsync(string plateUuid)
        {
            // Descending Id picks the most recently created waiting lock request of the plate, or
            // null when there is none.
            return Queued
                .Where(x => x.FlashPlate.PlateUuid == plateUuid && LockRelatedActivities.Contains(x.SynchronizationActivity))
                .OrderByDescending(x => x.Id)
                .FirstOrDefaultAsync();
        }

        public IOrderedQueryable<SynchronizationTask> GetPlateUnlockQueueTasksAsync()
        {
            // Returns the query itself, not results. Nothing runs until the caller enumerates it,
            // and it runs against this context each time it is enumerated.
            return Queued
                .Include(x => x.FlashPlate)
                .Where(x => UnlockActivities.Contains(x.SynchronizationActivity))
                .OrderBy(x => x.Id);
        }

        /// <summary>
        /// The image tasks of the step, whatever their state, but those given up.
        /// </summary>
        public Task<int> GetProcessedImageTransferCountAsync(int flashPlateId, int runStepId)
        {
            return ImageTransfers(flashPlateId, runStepId)
                .CountAsync(x => !CancelledStatuses.Contains(x.SynchronizationStatus));
        }

        public async Task<IReadOnlyList<SynchronizationTask>> GetProcessedTasksAsync()
        {
            // Tasks that have left the queue and are not yet purged, oldest first, without their
            // details loaded.
            return await _dbContext.SynchronizationTasks
                .Where(x => !QueuedStatuses.Contains(x.SynchronizationStatus) && x.PurgedDate == null)
                .OrderBy(x => x.Id)
                .ToListAsync();
        }

        public async Task<IReadOnlyList<SynchronizationTask>> GetQueuedTasksForAuditTrailAsync(int maxEntries)
        {
            // Takes at most maxEntries of the waiting audit trail tasks. Take comes after OrderBy,
            // so the cut keeps the oldest ones. The next method runs the same query for every
            // other activity, so the two split the queue between them.
            return await WithDetails(Queued.Where(x => x.SynchronizationActivity == SynchronizationActivityEnum.CreateAuditTrail))
                .OrderBy(x => x.Id)
                .Take(maxEntries)
                .ToListAsync();
        }

        public async Task<IReadOnlyList<SynchronizationTask>> GetQueuedTasksWithoutAuditTrailAsync(int maxEntries)
        {
            return await WithDetails(Queued.Where(x => x.SynchronizationActivity != SynchronizationActivityEnum.CreateAuditTrail))
                .OrderBy(x => x.Id)
                .Take(maxEntries)
                .ToListAsync();
        }

        public Task<int> GetScheduledSupportPackageUploadTasksCountAsync()
        {
            // Counts the support package tasks still waiting, of either support package activity.
            return Queued.CountAsync(x => SupportPackageActivities.Contains(x.SynchronizationActivity));
        }

        public async Task<IReadOnlyList<int>> GetUnprocessedTasksIdsAsync(SynchronizationActivityEnum activityType)
        {
            // Only the ids of the waiting tasks of one activity, oldest first. The Select makes
            // the database return just the key column.
            return await Queued
                .Where(x => x.SynchronizationActivity == activityType)
                .OrderBy(x => x.Id)
                .Select(x => x.Id)
                .ToListAsync();
        }

        public async Task<IReadOnlyList<SynchronizationTask>> GetUnpurgedTasksAsync()
        {
            // All tasks not yet purged, in any state, oldest first.
            return await _dbContext.SynchronizationTasks
                .Where(x => x.PurgedDate == null)
                .OrderBy(x => x.Id)
                .ToListAsync();
        }

        public async Task<int> RemoveOldPurgedTasksAsync(int rangeOfDays, CancellationToken cancellationToken = default)
        {
            // Tasks with a PurgedDate before limit are deleted. For rangeOfDays 30, that is every
            // task purged more than 30 days before now.
            DateTimeOffset limit = DateTimeOffset.UtcNow.AddDays(-rangeOfDays);
            // All purged tasks are loaded and filtered by date in memory, since the date
            // comparison cannot be done in the SQLite query. The notification is included so it
            // can be deleted with its task.
            List<SynchronizationTask> purged = await _dbContext.SynchronizationTasks
                .Include(x => x.Notification)
                .Where(x => x.PurgedDate != null)
                .ToListAsync(cancellationToken);
            List<SynchronizationTask> old = purged.Where(x => x.PurgedDate < limit).ToList();

            // Notifications are removed in the same save as their tasks, so one SaveChangesAsync
            // call writes both removals together.
            _dbContext.Notifications.RemoveRange(old.Where(x => x.Notification != null).Select(x => x.Notification));
            _dbContext.SynchronizationTasks.RemoveRange(old);
            await _dbContext.SaveChangesAsync(cancellationToken);
            // Returns the number of tasks removed, not counting their notifications.
            return old.Count;
        }

        /// <summary>
        /// Returns the counter before the increment.
        /// </summary>
        public async Task<int> UpdateCounterAsync(int id)
        {
            // An unknown id throws before the counter is read.
            SynchronizationTask task = await _dbContext.SynchronizationTasks.FindAsync(id)
                ?? throw new SynchronizationTaskChangeStateException($"No synchronization task with id {id}.");

            // For a stored counter of 2, this saves 3 and returns 2.
            int counter = task.Counter;
            task.Counter = counter + 1;
            await _dbContext.SaveChangesAsync();
            return counter;
        }

        /// <summary>
        /// Writes only the notification id of the task.
        /// </summary>
        public async Task<int> UpdateNotificationOnSynchronizationTaskAsync(SynchronizationTask syncTask)
        {
            // Only NotificationId is copied from the argument; its other properties are ignored.
            SynchronizationTask task = await _dbContext.SynchronizationTasks.FindAsync(syncTask.Id);
            if (task == null)
            {
                // An unknown id is not an error here: nothing is saved, and 0 comes back as the
                // number of rows written.
                return 0;
            }

            task.NotificationId = syncTask.NotificationId;
            return await _dbContext.SaveChangesAsync();
        }

        public bool HasPlateUnlockOrQueuedTasks(string plateUuid)
        {
            // Any waiting task of the plate counts, whatever its activity. The query runs
            // synchronously on the calling thread.
            return Queued.Any(x => x.FlashPlate.PlateUuid == plateUuid);
        }

        /// <summary>
        /// Plates whose experiment was saved and that were neither removed nor unlocked since.
        /// </summary>
        public async Task<IReadOnlyList<int>> GetUnfinishedPlateExperimentAsync()
        {
            // A plate counts when it has at least one plate task and none of its synchronization
            // tasks is an unlock activity or carries a removed notification. The result is the
            // plate ids in ascending order.
            return await _dbContext.FlashPlates
                .Where(p => p.PlateTasks.Any()
                            && !p.SynchronizationTasks.Any(st =>
                                UnlockActivities.Contains(st.SynchronizationActivity)
                                || RemovedStatuses.Contains(st.Notification.Status)))
                .OrderBy(p => p.Id)
                .Select(p => p.Id)
                .ToListAsync();
        }

        public async Task<IReadOnlyList<SynchronizationTask>> GetSynchronizationTasksByIdAsync(IEnumerable<int> syncTaskIds)
        {
            // Copying the ids to a list enumerates the argument only once and gives the query a
            // plain list of values. Ids with no task are skipped, and a repeated id yields its
            // task once.
            List<int> ids = syncTaskIds.ToList();
            return await WithDetails(_dbContext.SynchronizationTasks.Where(x => ids.Contains(x.Id)))
                .OrderBy(x => x.Id)
                .ToListAsync();
        }

        /// <summary>
        /// Image tasks of one plate and run step in any state. The two count methods split them by
        /// the given-up statuses.
        /// </summary>
        private IQueryable<SynchronizationTask> ImageTransfers(int flashPlateId, int runStepId) =>
            _dbContext.SynchronizationTasks.Where(x =>
                x.FlashPlateId == flashPlateId
                && x.RunStepId == runStepId
                && ImageActivities.Contains(x.SynchronizationActivity));
    }
}
