/*
 * Turns plate, run-step and imaging events into queued synchronization tasks and plate
 * notifications, stored through repositories and the plate management service. Each public method
 * opens its own dependency-injection scope and resolves the scoped repository or service it needs
 * there, so nothing scoped outlives a call. Run-step changes are routed by task state. Starts and
 * completions queue notifications. A cancelled or skipped step also sends completions for later
 * unfinished steps. A failed step on an active plate has it and its later steps marked cancelled.
 * The only mutable state is the last interrupted run step, which suppresses a repeated start
 * notification when that step resumes.
 */
using Flash.Common.ServiceResponse;
using Flash.DataModel.Database.Enums;
using Flash.DataModel.EventArguments;
using Flash.DataModel.Plates;
using Flash.DataModel.RunSteps;
using Flash.DataModel.Suite;
using Flash.DataModel.Tasks;
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Storages.Entities.Models;
using Flash.Storages.Entities.Repositories.Interfaces;
using Flash.Storages.Entities.Services.Interfaces;
using Talbetra.Flash.Common.Logger;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System;
using Flash.Common.Configuration.InstrumentSettings;
using Flash.Common.Instrument;
using System.Linq;
using System.Threading.Tasks;
using Flash.Storages.Entities.LegacyModel;
using Flash.Common.Services.LoggedUser.Abstractions;
using Flash.Storages.PlateStore.Abstractions;
using Flash.Utils.Serialization.Json;

namespace Flash.Storages.Entities.Bridges
{
    public sealed class RepositoryBridge : IRepositoryBridge
    {
        /// <summary>
        /// Read once from the suite configuration at construction. When true, temperature telemetry
        /// tasks are dropped instead of stored.
        /// </summary>
        private readonly bool _isSimulationMode;
        private readonly ICSWLogger _logger;
        private readonly ILoggedUserService _loggedUserService;
        private readonly IBarcodesTracker _barcodesTracker;
        private readonly IJsonConverter _jsonConverter;
        private readonly IServiceProvider _serviceProvider;
        private readonly ICacheService _cacheService;

        /// <summary>
        /// Run step last seen entering the Interrupted state. It is compared by reference, so the
        /// same step instance returning to Running or InProgress does not queue a second started
        /// notification. The field lives as long as this bridge and is shared by every plate it
        /// handles.
        /// </summary>
        private RunStepBase? _interruptedRunStep;

        public RepositoryBridge(
            IServiceProvider serviceProvider,
            ICSWLogger logger,
            ICacheService cacheService,
            ILoggedUserService loggedUserService,
            ISoftwareSuiteConfiguration softwareSuiteConfiguration,
            IBarcodesTracker barcodesTracker,
            IJsonConverter jsonConverter)
        {
            _logger = logger;
            _loggedUserService = loggedUserService;
            _barcodesTracker = barcodesTracker;
            _jsonConverter = jsonConverter;
            _serviceProvider = serviceProvider;
            _cacheService = cacheService;

            _isSimulationMode = softwareSuiteConfiguration.SimulationMode;
        }

        /// <summary>
        /// Looked up from the cached instrument settings on every access rather than stored, so a
        /// save uses whatever serial number the cache holds at that moment.
        /// </summary>
        private string InstrumentId => _cacheService.GetInstrumentSettingsJson().GetSerialNumber();

        public void CreateSynchronizationTask(
            SynchronizationActivityEnum synchronizationActivity,
            string plateUuid,
            int runStepIndex,
            string filePath,
            string parameter4,
            SynchronizationAuditEnum? synchronizationAuditEnum = null,
            DateTimeOffset? createdDate = null,
            string? createdBy = null)
        {
            // Only telemetry tasks are dropped in simulation mode. Every other activity is still
            // stored, and this includes dropping the telemetry request that SendPlateNotification
            // queues for an active plate.
            if (synchronizationActivity == SynchronizationActivityEnum.TemperatureTelemetryUpdate && _isSimulationMode)
            {
                return;
            }

            // The scope owns the repositories resolved below and disposes them when the method
            // returns.
            using var scope = _serviceProvider.CreateScope();

            // New tasks always start as Queued. A null or whitespace creator falls back to the
            // logged user, and a missing creation date falls back to the current UTC time. For
            // example, NotifyImageCaptured passes neither, so its task is stamped with the logged
            // user and the current time.
            SynchronizationTask task = new SynchronizationTask
            {
                SynchronizationActivity = synchronizationActivity,
                RunStepId = runStepIndex,
                Path = filePath,
                Parameter4 = parameter4,
                SynchronizationStatus = SynchronizationStatusEnum.Queued,
                SynchronizationAudit = synchronizationAuditEnum,
                CreatedBy = string.IsNullOrWhiteSpace(createdBy) ? _loggedUserService.UserName : createdBy,
                CreatedDate = createdDate ?? DateTimeOffset.UtcNow
            };

            // A null or empty UUID leaves the task without a plate link. A non-empty UUID that the
            // repository cannot resolve throws InvalidOperationException, and no task is written.
            if (!string.IsNullOrEmpty(plateUuid))
            {
                IFlashPlateRepository flashPlateRepository = scope.ServiceProvider.GetRequiredService<IFlashPlateRepository>();
                task.FlashPlateId = flashPlateRepository.GetFlashPlateId(plateUuid).GetAwaiter().GetResult() ?? throw new InvalidOperationException($"Plate {plateUuid} not found in DB!");
            }

            ISynchronizationTaskRepository synchronizationTaskRepository = scope.ServiceProvider.GetRequiredService<ISynchronizationTaskRepository>();

            _logger.LogDebug($"Adding synchronization task do DB {synchronizationActivity}");
            // Blocks the calling thread until the insert completes. The returned entity carries
            // the database id that is logged.
            var result = synchronizationTaskRepository.CreateAsync(task).GetAwaiter().GetResult();
            _logger.LogDebug($"Added synchronization task do DB {result.Id} {synchronizationActivity}");
        }

        public async Task<SynchronizationActivityEnum?> GetLastQueuedLockRelatedTaskAsync(string uuid)
        {
            using var scope = _serviceProvider.CreateScope();

            ISynchronizationTaskRepository synchronizationTaskRepository =
                scope.ServiceProvider.GetRequiredService<ISynchronizationTaskRepository>();

            // Returns null when the repository finds no matching task; otherwise it returns only
            // that task's activity type.
            var result = await synchronizationTaskRepository.GetLastQueuedLockRelatedTaskAsync(uuid);

            return result?.SynchronizationActivity;
        }

        #region Notifications

        /// <summary>
        /// Queues an Added notification whatever the plate's current state; no telemetry task
        /// follows because the status is not Active.
        /// </summary>
        public void NotifyPlateAdded(FlashPlateInfo plate)
        {
            using var scope = _serviceProvider.CreateScope();

            IFlashPlateManagementService flashPlateManagementService = scope.ServiceProvider.GetRequiredService<IFlashPlateManagementService>();

            SendPlateNotification(plate, NotificationStatus.Added, flashPlateManagementService);
        }

        public void NotifyPlateRemoved(FlashPlateInfo plate)
        {
            using var scope = _serviceProvider.CreateScope();

            IFlashPlateManagementService flashPlateManagementService = scope.ServiceProvider.GetRequiredService<IFlashPlateManagementService>();

            SendPlateNotification(plate, NotificationStatus.Removed, flashPlateManagementService);
        }

        public void NotifyPlateStateChanged(FlashPlateInfo plate)
        {
            using var scope = _serviceProvider.CreateScope();

            IFlashPlateManagementService flashPlateManagementService = scope.ServiceProvider.GetRequiredService<IFlashPlateManagementService>();

            // The notification type follows from the plate's current state through
            // ToNotificationStatus. States with no mapping send nothing.
            SendPlateNotification(plate, ToNotificationStatus(plate.PlateStatus), flashPlateManagementService);
        }

        public void NotifyRunStepStateChanged(FlashPlateInfo plate, RunStepBase changedRunStep)
        {
            using var scope = _serviceProvider.CreateScope();

            IFlashPlateManagementService flashPlateManagementService = scope.ServiceProvider.GetRequiredService<IFlashPlateManagementService>();

            // Any state without a case below sends nothing and changes nothing.
            switch (changedRunStep.Status)
            {
                case TaskState.Running:
                case TaskState.InProgress:
                    // Check for resume after interruption
                    if (!ReferenceEquals(_interruptedRunStep, changedRunStep))
                    {
                        // The started notification type depends on the step's class. An
                        // unsupported class throws NotSupportedException out of this method.
                        SendRunStepNotification(plate, changedRunStep, GetRunStepStartedNotifyType(changedRunStep), flashPlateManagementService);
                    }
                    break;

                case TaskState.Interrupted:
                    // No notification is queued for the interruption itself. The step is only
                    // remembered, so its later resumption is recognised by reference.
                    _interruptedRunStep = changedRunStep;
                    break;

                case TaskState.Finished:
                    SendRunStepNotification(plate, changedRunStep, GetRunStepCompletedNotifyType(changedRunStep), flashPlateManagementService);
                    break;

                // Cancelled and skipped steps send their own completion notification first. They
                // then cascade to every later step that is not yet completed.
                case TaskState.Cancelled:
                case TaskState.Skipped:
                    SendRunStepNotification(plate, changedRunStep, GetRunStepCompletedNotifyType(changedRunStep), flashPlateManagementService);
                    MarkNextRunStepSkipped(plate, changedRunStep, flashPlateManagementService);
                    break;

                case TaskState.Failed:
                case TaskState.Timedout:
                case TaskState.Aborted:
                    // Failure states queue no notification here. The database marking runs only
                    // while the plate is still Active.
                    if (plate.PlateStatus == PlateState.Active)
                        MarkTaskAsFailInDB(plate, changedRunStep, flashPlateManagementService);
                    break;
            }
        }

        #endregion

        #region Imaging

        public void NotifyImageCaptured(ImageCapturedData data)
        {
            _logger.LogDebug($"Upload image synchronization task creation ! | Barcode : {data.PlateBarcode} | " +
                             $"Uuid: {data.PlateUuid} | RunStepIdx: {data.RunStepIdx} | " +
                             $"Path: {data.PathFolder} | WellIndex: {data.WellIndex} ");

            // The well index travels as text in Parameter4 and the image folder as the path. No
            // audit, date or creator is passed, so the defaults of CreateSynchronizationTask
            // apply.
            CreateSynchronizationTask(
                SynchronizationActivityEnum.UploadMicroscopyImage,
                data.PlateUuid,
                data.RunStepIdx,
                data.PathFolder,
                data.WellIndex.ToString());
        }

        public async Task<int> SavePlateAsync(FlashPlateInfo plate)
        {
            // Stays -1 if saving throws, because the exception is logged and not rethrown, so
            // callers see -1 instead of an error.
            int plateId = -1;

            try
            {
                _logger.LogInfo($"Saving experiment for plate {plate.Uuid}, {plate.Barcode}");
                using var scope = _serviceProvider.CreateScope();
                IFlashPlateManagementService flashPlateManagementService = scope.ServiceProvider.GetRequiredService<IFlashPlateManagementService>();
                // Saves with the cached instrument serial number and the logged user's name.
                plateId = await flashPlateManagementService.SavePlateExperimentAsync(plate, InstrumentId, _loggedUserService.UserName);
                _logger.LogInfo($"Experiment for plate {plate.Uuid}, {plate.Barcode} saved successfully, Plate ID: {plateId}.");
            }
            catch (Exception ex)
            {
                _logger.LogError($"An error occurred while saving experiment for plate {plate.Uuid}, {plate.Barcode}.", ex);
            }

            return plateId;
        }

        public async Task NotifyImageTransferStateAsync(string barcode, string uuid, int stepIndex, bool isCompleted, int countCancelledImages = 0)
        {
            // Progress is fixed at 0 and both remaining-duration estimates at -1. The status is
            // ImagesTransferCompleted when isCompleted is true and ImagesTransferStarted
            // otherwise.
            IFlashImageTransferStateNotification notify = new FlashImageTransferStateNotification(
                            plateUuid: uuid,
                            runStepIdx: stepIndex,
                            runStepProgress: 0,
                            timestamp: DateTime.UtcNow,
                            notification: isCompleted ? NotificationStatus.ImagesTransferCompleted : NotificationStatus.ImagesTransferStarted,
                            barcode: barcode
                            )
                            {
                                EstimatedRemainingStepDuration = -1,
                                EstimatedRemainingRunDuration = -1
                            };

            // The cancelled-transfer error code is set only on completion with at least one
            // cancelled image. For example, isCompleted true with 3 cancelled sets it, while
            // isCompleted false with 3 does not.
            if (isCompleted && countCancelledImages > 0)
                notify.Error = (int)ServiceResponseCode.CancelledImageTransfer;

            using var scope = _serviceProvider.CreateScope();
            IFlashPlateManagementService flashPlateManagementService = scope.ServiceProvider.GetRequiredService<IFlashPlateManagementService>();

            // Unlike the other notifications, this one is attributed to the system user rather
            // than the logged user, and it carries an empty Parameter4.
            int syncTaskId = await flashPlateManagementService.CreatePlateObjectsChainAsync(
                SynchronizationActivityEnum.PlateNotifications,
                string.Empty,
                uuid,
                barcode,
                stepIndex,
                string.Empty,
                notify.Notification,
                notify.Error,
                notify.EstimatedRemainingRunDuration,
                notify.EstimatedRemainingStepDuration,
                SuiteUserNames.System,
                SynchronizationStatusEnum.Queued,
                false,
                StateChangeEnum.NoAction);
            _logger.LogDebug($"Created new synchronization task {notify.Notification}, for plate: {uuid}, new task id: {syncTaskId}.");
        }

        public async Task<SynchronizationTask> AssureOneSynchronizationTaskInRepository(SynchronizationActivityEnum activityType)
        {
            using var scope = _serviceProvider.CreateScope();

            ISynchronizationTaskRepository synchronizationTaskRepository = scope.ServiceProvider.GetRequiredService<ISynchronizationTaskRepository>();

            // Every task the repository reports as unprocessed for this activity is set to
            // Obsolete one by one, before the single new Queued task with run step -1 is inserted
            // in their place.
            var unprocessedTasks = await synchronizationTaskRepository.GetUnprocessedTasksIdsAsync(activityType);
            foreach (int unprocessedTaskId in unprocessedTasks)
            {
                await synchronizationTaskRepository.ChangeStateAsync(unprocessedTaskId, SynchronizationStatusEnum.Obsolete);
            }

            // Insert new task
            return await synchronizationTaskRepository.CreateAsync(new SynchronizationTask()
            {
                SynchronizationActivity = activityType,
                SynchronizationStatus = SynchronizationStatusEnum.Queued,
                RunStepId = -1
            });
        }

        #endregion

        #region Helpers

        private string? GetParam4RunStepNotify(RunStepBase runStep, NotificationStatus notificationStatus, string barcode)
        {
            // Only thermocycle steps carry a Parameter4; every other step class yields null.
            if (runStep is not ThermocycleRunStep thermocycleRunStep)
                return null;

            // On instruments other than S31, only CycleCompleted carries cycling info. That info
            // has no module name and holds the profile cycling index of the last iteration.
            if (_cacheService.GetInstrumentSettingsJson().Type != InstrumentType.S31)
            {
                // Non-S31: Only CycleCompleted includes cycling info
                return notificationStatus == NotificationStatus.CycleCompleted
                    ? _jsonConverter.SerializeObject(new CyclingInfo(null, thermocycleRunStep.LastIteration.ProfileCyclingIndex))
                    : null;
            }

            // On S31, the module holding the plate is looked up by barcode. An untracked plate or
            // an unrecognised module name becomes a null module in the JSON.
            var moduleThatUsed = _barcodesTracker.GetModuleWithPlate(barcode);
            var moduleUsed = ConvertTcModuleNameToUserFriendly(moduleThatUsed);

            // CycleCompleted reports the module and the last profile cycling index, CycleStarted
            // reports only the module, and any other status gives null.
            var parameter = notificationStatus switch
            {
                NotificationStatus.CycleCompleted => _jsonConverter.SerializeObject(new CyclingInfo(moduleUsed, thermocycleRunStep.LastIteration.ProfileCyclingIndex)),
                NotificationStatus.CycleStarted => _jsonConverter.SerializeObject(new CyclingInfo(moduleUsed, null)),
                _ => null
            };

            _logger.LogInfo($"Notification about thermocycling {notificationStatus} for {barcode}, TC used: {moduleUsed}");

            return parameter;
        }

        private static string? ConvertTcModuleNameToUserFriendly(string? module)
        {
            // Only the two module names shown are mapped; for example, Thermocycler1 becomes
            // "Thermocycler 1". Any other value, including null, gives null.
            return module switch
            {
                "Thermocycler0" => "Thermocycler 0",
                "Thermocycler1" => "Thermocycler 1",
                _ => null
            };
        }

        /// <summary>
        /// Supported step classes are prime-and-roll, thermocycle and imaging. Any other class
        /// throws NotSupportedException, which propagates out of the calling notification method.
        /// </summary>
        private static NotificationStatus GetRunStepCompletedNotifyType(RunStepBase runStep)
        {
            return runStep switch
            {
                PrimeAndRollRunStep => NotificationStatus.PrimeAndRollCompleted,
                ThermocycleRunStep => NotificationStatus.CycleCompleted,
                ImagingRunStep => NotificationStatus.ImagingCompleted,
                _ => throw new NotSupportedException()
            };
        }

        /// <summary>
        /// Mirrors the completed mapping with the started statuses and throws for the same
        /// unsupported classes.
        /// </summary>
        private static NotificationStatus GetRunStepStartedNotifyType(RunStepBase runStep)
        {
            return runStep switch
            {
                PrimeAndRollRunStep => NotificationStatus.PrimeAndRollStarted,
                ThermocycleRunStep => NotificationStatus.CycleStarted,
                ImagingRunStep => NotificationStatus.ImagingStarted,
                _ => throw new NotSupportedException()
            };
        }

        /// <summary>
        /// Error code written onto a later step that is skipped. A thermocycle step gets
        /// AbortedBecausePrimingFailed, an imaging step gets AbortedBecauseCyclingFailed, and a
        /// prime-and-roll step gets None.
        /// </summary>
        private static ServiceResponseCode GetSkippedRunStepErrorCode(RunStepBase runStep)
        {
            return runStep switch
            {
                PrimeAndRollRunStep => ServiceResponseCode.None,
                ThermocycleRunStep => ServiceResponseCode.AbortedBecausePrimingFailed,
                ImagingRunStep => ServiceResponseCode.AbortedBecauseCyclingFailed,
                _ => throw new NotSupportedException()
            };
        }

        /// <summary>
        /// Once current run step failed, mark all others as skipped and notify DPCR-R.
        /// </summary>
        private void MarkNextRunStepSkipped(
            FlashPlateInfo plate,
            RunStepBase lastExecutedRunStep,
            IFlashPlateManagementService flashPlateManagementService)
        {
            // Starts right after the last executed step; if that step is not in the list, IndexOf
            // gives -1 and the walk starts at 0. For example, with steps prime-and-roll,
            // thermocycle and imaging and the prime-and-roll step cancelled, the walk covers
            // indices 1 and 2. Each gets its error code and Cancelled status and sends a
            // completion notification.
            int skippedStepIndex = plate.DpcrRunSteps.IndexOf(lastExecutedRunStep) + 1;

            while (skippedStepIndex < plate.DpcrRunSteps.Count)
            {
                var skippedRunStep = plate.DpcrRunSteps[skippedStepIndex];
                if (skippedRunStep.IsCompleted)
                {
                    // Already completed run steps are not notified again.
                    skippedStepIndex++;
                    continue;
                }

                // Written onto the step object itself, because SendRunStepNotification reads the
                // error code from runStep.ErrorStatus.
                skippedRunStep.ErrorStatus = GetSkippedRunStepErrorCode(skippedRunStep);

                // In case that plate was stopped preserve information about that step as stopped
                if (lastExecutedRunStep.Status == TaskState.Cancelled)
                {
                    // When the last step was Skipped rather than Cancelled, later steps keep their
                    // current status.
                    skippedRunStep.Status = TaskState.Cancelled;
                }

                SendRunStepNotification(plate, skippedRunStep, GetRunStepCompletedNotifyType(skippedRunStep), flashPlateManagementService);

                skippedStepIndex++;
            }
        }

        /// <summary>
        /// Once current run step failed, mark it and all following steps as cancelled in DB.
        /// </summary>
        private void MarkTaskAsFailInDB(
            FlashPlateInfo plate,
            RunStepBase lastExecutedRunStep,
            IFlashPlateManagementService flashPlateManagementService)
        {
            try
            {
                // Selects steps by their Index property, not by list position, keeping those from
                // the failed step onward. For example, indices 0, 1 and 2 failing at 1 give 1 and
                // 2.
                flashPlateManagementService.MarkRunStepsAsCancelled(
                    plate.Uuid,
                    plate.Barcode,
                    plate.DpcrRunSteps.Select(e => e.Index).Where(e => e >= lastExecutedRunStep.Index));
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a database failure does not escape
                // NotifyRunStepStateChanged.
                _logger.LogException($"Failed mark task as failed {plate?.Uuid}, {plate?.Barcode}", ex);
            }
        }

        /// <summary>
        /// Depending on state send notification. 
        /// </summary>
        private void SendPlateNotification(FlashPlateInfo plate, NotificationStatus? status, IFlashPlateManagementService flashPlateManagementService)
        {
            // A null status, which ToNotificationStatus returns for unmapped plate states, sends
            // nothing.
            if (status != null)
            {
                _logger.LogInfo($"RepositoryBridge.NotificationEnqueue: {plate.Uuid}, {status}");

                // The remaining run duration is the plate's remaining time when Active, 0 when
                // Inactive, and -1 otherwise. The step index and step duration passed below are
                // always -1 for plate-level notifications.
                var remainingRunDuration =
                    status switch
                    {
                        NotificationStatus.Active => plate.RemainingTime,
                        NotificationStatus.Inactive => 0,
                        _ => -1
                    };

                // Blocks until the chain is created, and the result is only logged.
                var createTask =
                    flashPlateManagementService.CreatePlateObjectsChainAsync(
                        SynchronizationActivityEnum.PlateNotifications,
                        string.Empty,
                        plate.Uuid,
                        plate.Barcode,
                        -1,
                        string.Empty,
                        status.ToString()!,
                        (int)plate.ErrorStatus,
                        remainingRunDuration,
                        -1,
                        _loggedUserService.UserName,
                        SynchronizationStatusEnum.Queued,
                        false,
                        StateChangeEnum.NoAction).GetAwaiter().GetResult();

                _logger.LogDebug($"Created new synchronization task {status}, for plate: {plate.Uuid}, task is: {createTask}.");

                // Becoming Active also queues a telemetry read-start task attributed to the
                // plate's RunBy user. In simulation mode, CreateSynchronizationTask drops that
                // task.
                if (status == NotificationStatus.Active)
                {
                    CreateSynchronizationTask(
                            SynchronizationActivityEnum.TemperatureTelemetryUpdate,
                            plate.Uuid,
                            -1,
                            null,
                            null,
                            SynchronizationAuditEnum.ReadTelemetryStart,
                            DateTimeOffset.UtcNow,
                            plate.RunBy);
                }
            }
        }

        /// <summary>
        /// Create a synchronization task carrying the run step notification.
        /// </summary>
        private void SendRunStepNotification(
            FlashPlateInfo plate,
            RunStepBase runStep,
            NotificationStatus notificationStatus,
            IFlashPlateManagementService flashPlateManagementService)
        {
            _logger.LogInfo($"RepositoryBridge.NotificationEnqueue: {plate.Uuid}, {notificationStatus}");

            // Parameter4 comes from GetParam4RunStepNotify and is null for steps that are not
            // thermocycle steps. The error code is read from the step, so MarkNextRunStepSkipped
            // sets it before calling here. The call blocks until the chain is created.
            flashPlateManagementService.CreatePlateObjectsChainAsync(
                    SynchronizationActivityEnum.PlateNotifications,
                    string.Empty,
                    plate.Uuid,
                    plate.Barcode,
                    runStep.Index,
                    GetParam4RunStepNotify(runStep, notificationStatus, plate.Barcode)!,
                    notificationStatus.ToString()!,
                    (int)runStep.ErrorStatus,
                    plate.RemainingTime,
                    runStep.EstimatedStepDuration,
                    _loggedUserService.UserName,
                    SynchronizationStatusEnum.Queued,
                    false,
                    StateChangeEnum.NoAction).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Failed and RunAborted map to Failure, while Successful and Stopped map to Success. Any
        /// other state returns null, so no notification is sent.
        /// </summary>
        private static NotificationStatus? ToNotificationStatus(PlateState state)
        {
            switch (state)
            {
                case PlateState.Active: return NotificationStatus.Active;
                case PlateState.Inactive: return NotificationStatus.Inactive;
                case PlateState.Failed:
                case PlateState.RunAborted: return NotificationStatus.Failure;
                case PlateState.Successful:
                case PlateState.Stopped: return NotificationStatus.Success;
                default: return null;
            }
        }

        #endregion
    }
}
