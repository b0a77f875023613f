/*
 * Carries out each kind of queued synchronization task by turning it into a call on a Suite
 * connector API (audit trail, upload, notification, instrument registration, plate) or on the
 * labware synchronizer. Some methods hand the task straight to the API and return its task, so
 * exceptions reach the synchronizer unchanged. Others add data first, check a file, or decide
 * whether a failure surfaces. Configuration flags decide whether failed registration and plate
 * lock calls throw. Unsuccessful notification responses are only logged.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.Connectors.SuiteConnector.Abstractions.Api.AuditTrail;
using Flash.Connectors.SuiteConnector.Abstractions.Api.Notification;
using Flash.Connectors.SuiteConnector.Abstractions.Api.Plate;
using Flash.Connectors.SuiteConnector.Abstractions.Api.RegisterInstrument;
using Flash.Connectors.SuiteConnector.Abstractions.Api.Upload;
using Flash.DataModel.Database.Enums;
using Flash.DataModel.Database.Interface;
using Flash.DataModel.Suite;
using Flash.Feature.LowLevel.SuiteSynchronization.Abstractions;
using Flash.Features.Business.LabwareFiles.Abstractions;
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Entities.LegacyModel;
using Flash.Storages.Entities.Repositories.Interfaces;
using Talbetra.Flash.Common.Logger;

namespace Flash.Feature.LowLevel.SuiteSynchronization.Core
{
    /// <summary>
    /// Registered as scoped, so each DI scope gets its own instance holding the connector services
    /// injected into it.
    /// </summary>
    internal sealed class SuiteSynchronizationService : ISuiteSynchronizationService
    {
        private readonly IAuditTrailApiService _auditTrailApiService;
        private readonly IUploadApiService _uploadApiService;
        private readonly INotificationApiService _notificationApiService;
        private readonly IRegisterInstrumentApiService _registerInstrumentApiService;
        private readonly IPlateApiService _plateApiService;
        private readonly ILabwareSynchronizingService _labwareSynchronizingService;
        private readonly ISoftwareSuiteConfiguration _softwareSuiteConfiguration;
        private readonly ICacheService _cacheService;
        private readonly ICSWLogger _logger;

        public SuiteSynchronizationService(IAuditTrailApiService auditTrailApiService, IUploadApiService uploadApiService,
            INotificationApiService notificationApiService, IRegisterInstrumentApiService registerInstrumentApiService,
            IPlateApiService plateApiService, ILabwareSynchronizingService labwareSynchronizingService,
            ISoftwareSuiteConfiguration softwareSuiteConfiguration, ICacheService cacheService, ICSWLogger logger)
        {
            _auditTrailApiService = auditTrailApiService;
            _uploadApiService = uploadApiService;
            _notificationApiService = notificationApiService;
            _registerInstrumentApiService = registerInstrumentApiService;
            _plateApiService = plateApiService;
            _labwareSynchronizingService = labwareSynchronizingService;
            _softwareSuiteConfiguration = softwareSuiteConfiguration;
            _cacheService = cacheService;
            _logger = logger;
        }

        /// <summary>
        /// Does nothing while the Suite is connected; otherwise it loads every queued image task,
        /// disposes each one and logs how many there were.
        /// </summary>
        public void CheckNotTransferredSynchronizationTasks(IFlashTaskRepository flashTaskRepository, bool isSuiteConnected)
        {
            if (isSuiteConnected)
            {
                return;
            }

            // ToList runs the repository query once, so the disposal and the count work on the
            // same items.
            var waitingImages = flashTaskRepository.GetAllQueuedImageFlashTasks().ToList();
            waitingImages.ForEach(image => image.Dispose());
            if (waitingImages.Count > 0)
            {
                _logger.LogDebug($"{waitingImages.Count} images wait for the Suite connection.");
            }
        }

        /// <summary>
        /// The connector's boolean is returned as is; no exception is raised here for a false
        /// result.
        /// </summary>
        public Task<bool> ReportAuditTrailTaskAsync(IFlashAuditTrailTask auditTrailTask)
        {
            return _auditTrailApiService.PostEventAsync(auditTrailTask);
        }

        public Task RunFlashImageUploadAsync(IFlashImageToUpload imageToUpload)
        {
            // a queued image carries the date its task was created; Suite takes it in its time format
            imageToUpload.CreatedDate ??= imageToUpload.GetCreatedDateUTC(_softwareSuiteConfiguration.TimeFormat);
            // The ??= operator keeps a date that is already set and only computes one when
            // CreatedDate is null.
            return _uploadApiService.UploadImageAsync(imageToUpload);
        }

        public Task RunFlashImagingNotificationAsync(IFlashImageTransferStateNotification notification)
        {
            return SendNotificationAsync(notification);
        }

        public Task RunFlashNotificationAsync(IFlashNotification notification)
        {
            return SendNotificationAsync(notification);
        }

        /// <summary>
        /// Builds the request from this machine's name, the cached instrument settings and this
        /// assembly's version; a missing version gives a null ControlSoftwareVersion.
        /// </summary>
        public async Task RunFlashRegisterInstrumentAsync()
        {
            var instrumentSettings = _cacheService.GetInstrumentSettingsJson();
            var request = new RegisterInstrumentRequest
            {
                DeviceName = Environment.MachineName,
                SerialNumber = instrumentSettings.GetSerialNumber(),
                ControlSoftwareVersion = typeof(SuiteSynchronizationService).Assembly.GetName().Version?.ToString(),
                InstrumentType = instrumentSettings.Type,
                InstrumentVersion = instrumentSettings.Version
            };

            bool registered = await _registerInstrumentApiService.RegisterInstrumentAsync(request);
            // With IgnoreRegisterInstrumentApiFailure set, a false result completes the task
            // without an exception, so it is not retried.
            if (!registered && !_softwareSuiteConfiguration.IgnoreRegisterInstrumentApiFailure)
            {
                // no status code: the task is retried
                throw new HttpRequestException("The Suite did not register the instrument.");
            }
        }

        public Task RunUpdateLabwareFilesAsync()
        {
            return _labwareSynchronizingService.UpdateLabwareFilesAsync();
        }

        public async Task RunFlashPlateLockAsync(IFlashPlateLock plateLock)
        {
            // The exception filter swallows only HttpRequestException and only when
            // IgnoreLockApiFailure is set; any other exception, or this one with the flag off,
            // propagates.
            try
            {
                // Any activity other than UnlockPlate is handled as a lock.
                if (plateLock.SyncActivity == SynchronizationActivityEnum.UnlockPlate)
                {
                    await _plateApiService.UnlockPlateAsync(plateLock.Uuid);
                }
                else
                {
                    await _plateApiService.LockPlateAsync(new FlashPlateInfo { Uuid = plateLock.Uuid });
                }
            }
            catch (HttpRequestException e) when (_softwareSuiteConfiguration.IgnoreLockApiFailure)
            {
                _logger.LogWarn($"{plateLock.SyncActivity} of plate {plateLock.Uuid} failed, ignored: {e.Message}");
            }
        }

        public Task RunFlashPlateToUploadAsync(IFlashPlateToUpload plateToUpload)
        {
            // The plate's serialized string is posted under the system user name.
            return _plateApiService.PostPlateAsync(new FlashPlateInfoParamHelper(plateToUpload.SerializedString, SuiteUserNames.System));
        }

        public async Task RunFlashScheduledSupportPckgToUploadAsync(IFlashScheduledSupportPckgToUpload supportPackage)
        {
            // A missing file throws FileNotFoundException carrying the path, so the task fails
            // before anything is sent.
            if (!File.Exists(supportPackage.CanonicalPath))
            {
                throw new FileNotFoundException("Scheduled support package not found.", supportPackage.CanonicalPath);
            }

            // The package is disposed once the upload finishes or throws; its file name is the
            // last segment of the canonical path.
            using var package = new FlashSupportPckgToUpload(supportPackage.FromDate, supportPackage.ToDate,
                supportPackage.CanonicalPath, Path.GetFileName(supportPackage.CanonicalPath));
            await _uploadApiService.UploadSupportPackageAsync(package);
        }

        /// <summary>
        /// Shared by both notification methods; a response code other than Success is logged as a
        /// warning and not thrown, so the task still completes, but exceptions from the API call
        /// propagate.
        /// </summary>
        private async Task SendNotificationAsync(IFlashNotification notification)
        {
            ServiceResponse response = await _notificationApiService.SendNotificationAsync(notification);
            if (response.Code != ServiceResponseCode.Success)
            {
                _logger.LogWarn($"Notification {notification} of plate {notification.Uuid} not taken by the Suite: {response.Code}.");
            }
        }
    }
}
