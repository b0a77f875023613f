/*
 * Declares the contract between plate-run processing and persistence. It covers queuing
 * synchronization tasks, reporting plate, run-step and image-transfer state changes, and saving a
 * plate's experiment. The notification members and CreateSynchronizationTask return void, while
 * lookups, image-transfer reporting and saving return tasks.
 */
using Flash.DataModel.Database.Enums;
using Flash.DataModel.EventArguments;
using Flash.DataModel.RunSteps;
using Flash.DataModel.Suite;
using Flash.Storages.Entities.Models;
using System;
using System.Threading.Tasks;

namespace Flash.Storages.Entities.Bridges
{
    public interface IRepositoryBridge
    {
        /// <summary>
        /// The audit action, creation date and creator are optional, so callers that don't pass
        /// them leave their defaults to the implementation.
        /// </summary>
        void CreateSynchronizationTask(
            SynchronizationActivityEnum synchronizationActivity,
            string plateUuid,
            int runStepIndex,
            string filePath,
            string parameter4,
            SynchronizationAuditEnum? synchronizationAuditAction = null,
            DateTimeOffset? createdDate = null,
            string? createdBy = null);

        Task<SynchronizationActivityEnum?> GetLastQueuedLockRelatedTaskAsync(string uuid);

        Task<SynchronizationTask> AssureOneSynchronizationTaskInRepository(SynchronizationActivityEnum activityType);

        void NotifyPlateAdded(FlashPlateInfo plate);
        void NotifyPlateRemoved(FlashPlateInfo plate);
        void NotifyPlateStateChanged(FlashPlateInfo plate);
        void NotifyRunStepStateChanged(FlashPlateInfo plate, RunStepBase changedRunStep);

        void NotifyImageCaptured(ImageCapturedData data);

        Task NotifyImageTransferStateAsync(string barcode, string uuid, int stepIndex, bool isCompleted, int countCancelledImages = 0);

        Task<int> SavePlateAsync(FlashPlateInfo plate);
    }
}
