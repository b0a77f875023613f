/*
 * Reads queued synchronization tasks from the task repository and turns them into the task
 * parameter objects that Suite synchronization uses, blocking on each asynchronous query. The read
 * limit comes from the cached application settings on every call, so a changed setting applies on
 * the next read. Image uploads, non-audit-trail tasks and audit trail tasks are read separately,
 * and pending unlock tasks can be checked per plate.
 */
namespace Flash.Storages.Entities.Repositories
{
    using System.Collections.Generic;
    using System.Linq;
    using Flash.DataModel.Database.Interface;
    using Flash.DataModel.Suite;
    using Flash.Storages.Cache.Abstractions;
    using Flash.Storages.Cache.Abstractions.Extensions;
    using Flash.Storages.Entities.Repositories.Interfaces;
    using Flash.Storages.Entities.Services.Interfaces;

    /// <summary>
    /// The queued synchronization tasks as the legacy task objects the Suite synchronization works on.
    /// A read returns at most SoftwareSuite.Synchronization.MaxEntries tasks, the oldest first.
    /// </summary>
    public class FlashTaskRepository : IFlashTaskRepository
    {
        private readonly ISynchronizationTaskRepository _synchronizationTaskRepository;
        private readonly IFlashDataModelConverter _converter;
        private readonly ICacheService _cacheService;

        public FlashTaskRepository(
            ISynchronizationTaskRepository synchronizationTaskRepository,
            IFlashDataModelConverter converter,
            ICacheService cacheService)
        {
            _synchronizationTaskRepository = synchronizationTaskRepository;
            _converter = converter;
            _cacheService = cacheService;
        }

        private int MaxEntries => _cacheService.GetApplicationSettingsConfigJson().SoftwareSuite.Synchronization.MaxEntries;

        public IEnumerable<IFlashImageToUpload> GetAllQueuedImageFlashTasks()
        {
            // GetResult rethrows the task's own exception rather than an AggregateException. This
            // read takes no limit.
            var tasks = _synchronizationTaskRepository.GetAllQueuedImageSynchronizationTasksAsync().GetAwaiter().GetResult();
            // Converted tasks that are not image uploads are dropped, and ToList turns the result
            // into a fixed list.
            return _converter.ConvertSynchronizationTasksToIFlashTasksParam(tasks).OfType<IFlashImageToUpload>().ToList();
        }

        public IEnumerable<IFlashTaskParam> GetAllQueuedTasksWithoutAuditTrail()
        {
            var tasks = _synchronizationTaskRepository.GetQueuedTasksWithoutAuditTrailAsync(MaxEntries).GetAwaiter().GetResult();
            return _converter.ConvertSynchronizationTasksToIFlashTasksParam(tasks);
        }

        public IEnumerable<IFlashTaskParam> GetOnlyAuditTrailQueuedTasks()
        {
            var tasks = _synchronizationTaskRepository.GetQueuedTasksForAuditTrailAsync(MaxEntries).GetAwaiter().GetResult();
            return _converter.ConvertSynchronizationTasksToIFlashTasksParam(tasks);
        }

        public bool HasPendingUnlockTasks(string uuid)
        {
            // Returns true as soon as one queued unlock task belongs to the plate with this UUID.
            return _synchronizationTaskRepository.GetPlateUnlockQueueTasksAsync().Any(x => x.FlashPlate.PlateUuid == uuid);
        }
    }
}
