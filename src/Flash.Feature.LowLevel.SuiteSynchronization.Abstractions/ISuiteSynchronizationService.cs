using System.Threading.Tasks;
using Flash.DataModel.Database.Interface;
using Flash.DataModel.Suite;
using Flash.Storages.Entities.Repositories.Interfaces;

namespace Flash.Feature.LowLevel.SuiteSynchronization.Abstractions
{
    /// <summary>
    /// Hands one queued synchronization task to the Suite; an exception tells the synchronizer to retry or cancel it.
    /// </summary>
    public interface ISuiteSynchronizationService
    {
        void CheckNotTransferredSynchronizationTasks(IFlashTaskRepository flashTaskRepository, bool isSuiteConnected);

        /// <returns>true when the Suite took the event</returns>
        Task<bool> ReportAuditTrailTaskAsync(IFlashAuditTrailTask auditTrailTask);

        Task RunFlashImageUploadAsync(IFlashImageToUpload imageToUpload);

        Task RunFlashImagingNotificationAsync(IFlashImageTransferStateNotification notification);

        Task RunFlashNotificationAsync(IFlashNotification notification);

        Task RunFlashRegisterInstrumentAsync();

        Task RunUpdateLabwareFilesAsync();

        Task RunFlashPlateLockAsync(IFlashPlateLock plateLock);

        Task RunFlashPlateToUploadAsync(IFlashPlateToUpload plateToUpload);

        Task RunFlashScheduledSupportPckgToUploadAsync(IFlashScheduledSupportPckgToUpload supportPackage);
    }
}
