/*
 * Links scanned plates to Suite plate records, creates or edits plate definitions in Suite, and
 * fetches Suite data for plates inside the instrument. Successful paths broadly share one chain:
 * lock the plate in Suite, hand its Ready run steps to the task sequencer through
 * ValidateAndSetPlateTasks, notify the repository bridge, and queue a LockPlate synchronization
 * task in the database. The link and create paths also publish an LED event and a plate update.
 * Each lock path first checks the synchronization repositories for pending tasks on the uuid.
 * Outcomes travel mostly in FlashPlateInfo.ErrorStatus and the sequencer's plate model, while the
 * create and edit paths also throw ServiceException.
 */
using Flash.Common.ServiceResponse;
using Flash.DataModel.Suite;
using Flash.DataModel.Plates;
using Flash.DataModel.RunSteps;
using Flash.DataModel.Tasks;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Storages.Entities.Repositories.Interfaces;
using Flash.Storages.Entities.Models;
using Flash.DataModel.Database.Enums;
using Flash.Storages.Entities.Bridges;
using Flash.Features.Business.PlateCreating.Abstractions;
using Flash.Storages.PlateStore.Abstractions;
using Flash.Connectors.SuiteConnector.Abstractions;
using Talbetra.Flash.Common.Logger;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;
using Flash.Common.Services.LoggedUser.Abstractions;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Features.Business.PlateProcessing.Abstractions.TaskSequencer;
using Flash.Features.Business.HumanMachineInterfaces.Abstractions.LED.Bus;

namespace Flash.Features.Business.PlateCreating.Core;

/// <summary>
/// Keeps no state of its own beyond the injected services, so each call works only on the plate
/// data passed in and on what the repositories and the sequencer hold.
/// </summary>
public class PlateService : IPlateService
{
    private readonly IMessageBus _messageBus;
    private readonly ISynchronizationTaskRepository _synchronizationTaskRepository;
    private readonly IFlashPlateInfoRepository _flashPlateInfoRepository;
    private readonly IFlashPlateRepository _flashPlateRepository;
    private readonly IFlashTaskRepository _flashTaskRepository;
    private readonly IPlateSuiteService _plateSuiteService;
    private readonly ILoggedUserService _loggedUserService;
    private readonly IRepositoryBridge _repositoryBridge;
    private readonly ITaskSequencer _taskSequencer;
    private readonly IFlashPlateUpdateNotifier _flashPlateUpdateNotifier;
    /// <summary>
    /// Used only to release a lock straight away when writing the barcode fails after a successful
    /// lock.
    /// </summary>
    private readonly Connectors.SuiteConnector.Abstractions.Api.Plate.IPlateApiService _plateApiService;
    private readonly ISuiteConnectionStatusService _suiteConnectionStatus;
    private readonly IHardwareInfo _hardwareInfo;
    private readonly ICSWLogger _logger;


    public PlateService(
        IMessageBus messageBus,
        ISynchronizationTaskRepository synchronizationTaskRepository,
        IFlashPlateInfoRepository flashPlateInfoRepository,
        IFlashPlateRepository flashPlateRepository,
        IFlashTaskRepository flashTaskRepository,
        IPlateSuiteService plateSuiteService,
        ILoggedUserService loggedUserService,
        IRepositoryBridge repositoryBridge,
        ITaskSequencer taskSequencer,
        IFlashPlateUpdateNotifier flashPlateUpdateNotifier,
        Connectors.SuiteConnector.Abstractions.Api.Plate.IPlateApiService plateApiService,
        ISuiteConnectionStatusService suiteConnectionStatus,
        IHardwareInfo hardwareInfo,
        ICSWLogger logger
        )
    {
        _messageBus = messageBus;
        _synchronizationTaskRepository = synchronizationTaskRepository;
        _flashPlateInfoRepository = flashPlateInfoRepository;
        _flashPlateRepository = flashPlateRepository;
        _flashTaskRepository = flashTaskRepository;
        _plateSuiteService = plateSuiteService;
        _loggedUserService = loggedUserService;
        _repositoryBridge = repositoryBridge;
        _taskSequencer = taskSequencer;
        _flashPlateUpdateNotifier = flashPlateUpdateNotifier;
        _plateApiService = plateApiService;
        _suiteConnectionStatus = suiteConnectionStatus;
        _hardwareInfo = hardwareInfo;
        _logger = logger;
    }

    /// <summary>
    /// Binds a barcode to an existing Suite plate uuid. The response data is true only when both
    /// the lock and the barcode write succeed, and the response code is the plate's final
    /// ErrorStatus, which the sequencer may already have replaced.
    /// </summary>
    public async Task<ServiceResponse<bool>> LinkPlateAsync(PlateInfoRequest plateInfo)
    {
        _logger.LogInfo($"Barcode {plateInfo.Barcode} to uuid {plateInfo.PlateUuid}.");
        // Returns before any repository or Suite call when Suite is not connected.
        if (!_suiteConnectionStatus.IsConnected)
        {
            return new ServiceResponse<bool>(ServiceResponseCode.SuiteConnectionTimeout, false);
        }

        // A lock is refused while unlock tasks for this uuid are still pending in the task
        // repository.
        if (_flashTaskRepository.HasPendingUnlockTasks(plateInfo.PlateUuid))
        {
            _logger.LogWarn("Plate lock rejected. Plate has synchronization tasks.");
            return new ServiceResponse<bool>(ServiceResponseCode.PlateLockRejected, false);
        }

        // Only the uuid is known here, so a FlashPlateInfo carrying just that is passed to the
        // lock call, and the returned object is used from then on.
        var fakePlateInfoOnlyWithUuid = new FlashPlateInfo {Uuid = plateInfo.PlateUuid};
        var lockedPlate = await _plateSuiteService.TryGetPlateLockAsync(fakePlateInfoOnlyWithUuid);
        // Saved because the later calls reuse lockedPlate.ErrorStatus, and only the lock's own
        // result decides whether the sequencer error is reset.
        var statusAfterLock = lockedPlate.ErrorStatus;
        var linkPlateResult = false;

        // A HwTimeout lock still counts as usable, so the barcode is written in that case too; any
        // other lock status skips straight to the return with false.
        if (lockedPlate.ErrorStatus is ServiceResponseCode.Success or ServiceResponseCode.HwTimeout)
        {
            lockedPlate.Barcode = plateInfo.Barcode;

            await _plateSuiteService.SetPlateBarcodeAsync(lockedPlate);

            // Reads the status as it stands after SetPlateBarcodeAsync, so this checks the barcode
            // write rather than the lock.
            if (lockedPlate.ErrorStatus == ServiceResponseCode.Success)
            {
                linkPlateResult = true;

                // Overwrites lockedPlate.ErrorStatus with the sequencer's result, and that value
                // becomes the response code returned below.
                ValidateAndSetPlateTasks(lockedPlate);

                // Example: a lock that ended in HwTimeout followed by a successful barcode write
                // links the plate but leaves the sequencer's error status as it was.
                if (statusAfterLock == ServiceResponseCode.Success)
                {
                    _taskSequencer.ResetPlateErrorStatus(plateInfo.Barcode);
                }

                _repositoryBridge.NotifyPlateAdded(lockedPlate);

                await QueueLockPlateTask(lockedPlate.Uuid);
            }
            else
            {
                _logger.LogError($"Setting barcode {plateInfo.Barcode} finished with error status: {lockedPlate.ErrorStatus}");
                // The lock is released directly through the API instead of through a queued
                // UnlockPlate task.
                await _plateApiService.UnlockPlateAsync(lockedPlate.Uuid);
            }
        }

        if (linkPlateResult)
        {
            var plate = _taskSequencer.GetPlate(lockedPlate.Barcode);
            // Returns true when it set a top seal error; here that result is only logged.
            var topSealError =
                PlateAutomaticSealerHelper.SetTopSealErrorIfNeeded(plate, lockedPlate, _hardwareInfo.DrawerModules);

            if (topSealError)
            {
                _logger.LogInfo($"Plate [barcode: {lockedPlate.Barcode}; uuid: {lockedPlate.Uuid}] top seal error set");
            }

            // The LED state comes from the plate's initial position, its status and error, and the
            // last run step's error, or Success when there are no run steps.
            await _messageBus.PublishRequest(new LedEventRequest(
                _taskSequencer.GetPlate(plateInfo.Barcode).InitialPosition,
                lockedPlate.PlateStatus,
                lockedPlate.ErrorStatus,
                lockedPlate.DpcrRunSteps.LastOrDefault()?.ErrorStatus ?? ServiceResponseCode.Success)
            );

            await _flashPlateUpdateNotifier.NotifyUpdatePlateByBarcode(plateInfo.Barcode, lockedPlate);
        }

        return new ServiceResponse<bool>(lockedPlate.ErrorStatus, linkPlateResult);
    }

    /// <summary>
    /// With no old data the plate is always generated. With old data whose status is not
    /// PlateAlreadyLoaded, nothing is posted and Success is returned.
    /// </summary>
    public async Task<ServiceResponse<string>> CreatePlateAsync(
        FlashPlateInfo plateNewData, FlashPlateInfo plateOldData = null)
    {
        if (plateOldData != null && !PlateExist(plateOldData))
        {
            _logger.LogInfo(
                $"Plate {plateNewData.Uuid} with barcode {plateNewData.Barcode} were already created in status {plateNewData.Status}");
            return new ServiceResponse<string>(ServiceResponseCode.Success);
        }

        return await GeneratePlate(plateNewData, plateOldData);
    }

    /// <summary>
    /// Mirror of CreatePlateAsync: old data marked PlateAlreadyLoaded is rejected with a
    /// CommunicationError exception, and every other case is generated.
    /// </summary>
    public async Task<ServiceResponse<string>> EditPlateAsync(FlashPlateInfo plateNewData, FlashPlateInfo plateOldData)
    {
        if (plateOldData != null && PlateExist(plateOldData))
        {
            _logger.LogError($"Cannot create plate on edit endpoint {ServiceResponseCode.CommunicationError}");
            throw new ServiceException(ServiceResponseCode.CommunicationError,
                $"Cannot create plate on edit endpoint {ServiceResponseCode.CommunicationError}");
        }

        return await GeneratePlate(plateNewData, plateOldData);
    }

    /// <summary>
    /// Resolves the Suite record for a plate in the instrument by barcode. On any failure it
    /// returns a fallback built from the local plate and carrying the failing code, and it may
    /// write the final status back onto the local plate.
    /// </summary>
    public async Task<FlashPlateInfo> GetPlateInfo(IPlate plate)
    {
        // Without a barcode there is nothing to look up, so the fallback keeps the plate's own
        // error status and the plate is left unchanged.
        if (string.IsNullOrEmpty(plate.PlateInfo.Barcode))
        {
            return ToPlateInfoFailRetrieval(plate);
        }

        // Stays Success when no lock is attempted. Example: Suite returns null with a timeout
        // code, lockRet remains Success, and that timeout is written back to plate.ErrorStatus at
        // the end.
        var lockRet = ServiceResponseCode.Success;

        FlashPlateInfo flashPlateInfo;
        (flashPlateInfo, var getPlateInfoRet) = await _plateSuiteService.GetPlateInfoFromSuite(plate.PlateInfo.Barcode);

        if (flashPlateInfo is null)
        {
            flashPlateInfo = ToPlateInfoFailRetrieval(plate);
            flashPlateInfo.ErrorStatus = getPlateInfoRet;
        }
        else
        {
            _logger.LogInfo("Checking plate synchronization tasks. UUID= " + flashPlateInfo.Uuid);

            // This check also rejects queued tasks, so it is wider than the unlock-only check used
            // when linking.
            var hasPendingTask = _synchronizationTaskRepository.HasPlateUnlockOrQueuedTasks(flashPlateInfo.Uuid);
            if (hasPendingTask)
            {
                _logger.LogWarn("Plate lock rejected. Plate has synchronization tasks.");
                flashPlateInfo = ToPlateInfoFailRetrieval(plate);
                flashPlateInfo.ErrorStatus = ServiceResponseCode.PlateLockRejected;
            }
            else
            {
                flashPlateInfo.ErrorStatus = getPlateInfoRet;
                if (flashPlateInfo.ErrorStatus == ServiceResponseCode.Success)
                {
                    // An expired local plate passes its status and expiry date onto the Suite info
                    // before locking, so the lock call receives PlateExpired.
                    if (plate.ErrorStatus == ServiceResponseCode.PlateExpired &&
                        plate.Metadata?.Expiration?.ExpiryDate is not null)
                    {
                        flashPlateInfo.ErrorStatus = plate.ErrorStatus;
                        flashPlateInfo.ExpirationDate = plate.Metadata.Expiration.ExpiryDate.Value;
                    }

                    var lockedPlate = await _plateSuiteService.TryGetPlateLockAsync(flashPlateInfo);
                    lockRet = lockedPlate.ErrorStatus;

                    // PlateExpired is accepted alongside Success and HwTimeout, so an expired
                    // plate is still locked, registered and queued.
                    if (lockRet is ServiceResponseCode.Success or ServiceResponseCode.HwTimeout ||
                        lockRet == ServiceResponseCode.PlateExpired)
                    {
                        // The locked plate is posted before its tasks are set, and the same object
                        // then becomes the result.
                        await _plateSuiteService.PostPlate(lockedPlate);

                        ValidateAndSetPlateTasks(lockedPlate);

                        _repositoryBridge.NotifyPlateAdded(lockedPlate);

                        await QueueLockPlateTask(lockedPlate.Uuid);

                        flashPlateInfo = lockedPlate;
                    }
                    else
                    {
                        // Any other lock status drops the Suite data and returns the fallback
                        // carrying the lock's code.
                        flashPlateInfo = ToPlateInfoFailRetrieval(plate);
                        flashPlateInfo.ErrorStatus = lockRet;
                    }
                }
            }
        }

        // Top seal errors on the local plate override whatever status was reached above, including
        // Success.
        if (plate.ErrorStatus is ServiceResponseCode.TopSealExpired or ServiceResponseCode.TopSealNeedsBreakInHalf)
        {
            flashPlateInfo.ErrorStatus = plate.ErrorStatus;
        }

        // When a lock was attempted and did not return Success, the local plate keeps its previous
        // status.
        if (lockRet == ServiceResponseCode.Success)
        {
            plate.ErrorStatus = flashPlateInfo.ErrorStatus;
        }

        return flashPlateInfo;
    }

    /// <summary>
    /// Adds a LockPlate synchronization task; CreateSynchronizationTask gives the rules for empty
    /// and unknown uuids.
    /// </summary>
    public async Task QueueLockPlateTask(string plateUuid)
    {
        await CreateSynchronizationTask(plateUuid, SynchronizationActivityEnum.LockPlate);
    }

    /// <summary>
    /// Same as QueueLockPlateTask, but records an UnlockPlate activity.
    /// </summary>
    public async Task QueueUnlockPlateTask(string plateUuid)
    {
        await CreateSynchronizationTask(plateUuid, SynchronizationActivityEnum.UnlockPlate);
    }

    /// <summary>
    /// Clears connection or already-loaded errors on the sequencer's model, then hands it the Ready
    /// run steps. The sequencer's result replaces plateInfo.ErrorStatus, so any earlier lock status
    /// on plateInfo is lost.
    /// </summary>
    public void ValidateAndSetPlateTasks(FlashPlateInfo plateInfo)
    {
        _logger.LogDebug($"Validating and set plate status for {plateInfo.Barcode}, current status: {plateInfo.ErrorStatus}.");

        // The model is used without a null check, so the barcode must already be known to the
        // sequencer.
        var plateModel = _taskSequencer.GetPlate(plateInfo.Barcode);

        if (plateModel.ErrorStatus == ServiceResponseCode.PlateAlreadyLoaded ||
            plateModel.ErrorStatus == ServiceResponseCode.SuiteConnectionTimeout)
        {
            plateModel.ErrorStatus = ServiceResponseCode.Success;
        }

        // Run steps in any state other than Ready are not passed to the sequencer.
        var pendingRunSteps = plateInfo.DpcrRunSteps.FindAll(x => x.Status == TaskState.Ready);
        plateInfo.ErrorStatus =
            _taskSequencer.SetRunStepsAndUuid(plateInfo.Barcode, plateInfo.Uuid, pendingRunSteps);

        if (plateInfo.ErrorStatus == ServiceResponseCode.PlateExpired)
        {
            // The expiry date is copied only when the sequencer's model has one; otherwise
            // plateInfo keeps its current date.
            if (plateModel.Metadata.Expiration.ExpiryDate is not null)
            {
                plateInfo.ExpirationDate = plateModel.Metadata.Expiration.ExpiryDate.Value;
            }
        }
    }

    /// <summary>
    /// Validates the new definition, fills defaults, carries identity over from old data, and posts
    /// it to Suite. If a plate with the same barcode is loaded locally, it is then linked much like
    /// in LinkPlateAsync.
    /// </summary>
    private async Task<ServiceResponse<string>> GeneratePlate(
        FlashPlateInfo plateNewData,
        FlashPlateInfo plateOldData = null)
    {
        _logger.LogInfo(plateOldData == null
            ? "Create new plate definition with barcode " + plateNewData.Barcode + " for Suite."
            : "Create new plate definition with barcode " + plateNewData.Barcode + " for plate inside instrument.");

        // Validation failures are returned as a response, not thrown, together with the message.
        var ret = PreValidate(plateNewData, out var errorMessage);
        if (ret != ServiceResponseCode.Success)
        {
            return new ServiceResponse<string>(ret, errorMessage);
        }

        // A definition without a source is treated as file-sourced with an empty uuid, which also
        // makes the owner step below run.
        if (plateNewData.Source == null)
        {
            plateNewData.Uuid = string.Empty;
            plateNewData.Source = new FlashUuidSource
            {
                SourceType = FlashUuidSourceType.FileSource,
                SourceId = string.Empty
            };
        }

        // When old data is given, the plate keeps its uuid, geometry, dates, status and owners
        // from that data. Only fields such as name, description and run steps come from the new
        // data.
        if (plateOldData != null)
        {
            plateNewData.Uuid = plateOldData.Uuid;
            plateNewData.PlateType = plateOldData.PlateType;
            plateNewData.NumberOfRows = plateOldData.NumberOfRows;
            plateNewData.NumberOfColumns = plateOldData.NumberOfColumns;
            plateNewData.ExpirationDate = plateOldData.ExpirationDate;
            plateNewData.ModificationDate = plateOldData.ModificationDate;
            plateNewData.ErrorStatus = plateOldData.ErrorStatus;
            plateNewData.PlateOwners = plateOldData.PlateOwners;
        }

        // An owner is added only to plates without a uuid, so an existing plate keeps its owner
        // list.
        if (string.IsNullOrWhiteSpace(plateNewData.Uuid))
        {
            SetPlateOwner(plateNewData);
        }

        try
        {
            _logger.LogInfo("CreateSuitePlateExperiment with name: " + plateNewData.Name + ", barcode: " +
                                          plateNewData.Barcode);
            var createdPlate = await _plateSuiteService.PostPlateAsync(plateNewData);
            // The message attached here is the one from PreValidate, which is empty once
            // validation has passed.
            if (createdPlate.ErrorStatus == ServiceResponseCode.BarcodeAlreadyExists)
            {
                throw new ServiceException(ServiceResponseCode.BarcodeAlreadyExists, errorMessage);
            }

            if (createdPlate.ErrorStatus == ServiceResponseCode.SuiteConnectionTimeout)
            {
                throw new ServiceException(ServiceResponseCode.SuiteConnectionTimeout, errorMessage);
            }

            if (createdPlate.ErrorStatus == ServiceResponseCode.Success)
            {
                // When old data is given and Suite reports the plate as already created, the old
                // run steps, description and name are restored and local linking is skipped.
                if (createdPlate.Status == FlashPlateStatus.PlateCreated && plateOldData != null)
                {
                    plateNewData.DpcrRunSteps = plateOldData.DpcrRunSteps;
                    plateNewData.Description = plateOldData.Description;
                    plateNewData.Name = plateOldData.Name;

                    //When plate was already created in suite it isn't necessary to make calls to machine again
                    return new ServiceResponse<string>(ServiceResponseCode.BarcodeAlreadyCreated,
                        string.Empty);
                }

                // The uuid assigned by Suite is stored so that the repository update and lock
                // below use it.
                plateNewData.Uuid = createdPlate.Uuid;
                _logger.LogInfo(
                    "Created new plate with name: " + createdPlate.Name + ", uuid: " + createdPlate.Uuid);
            }
            else
            {
                _logger.LogError($"Create plate finished with error status: {createdPlate.ErrorStatus}");
                return new ServiceResponse<string>(createdPlate.ErrorStatus, string.Empty);
            }
        }
        catch (Exception ex) when (ex is not ServiceException)
        {
            // ServiceExceptions thrown above pass through unchanged, and any other exception is
            // rethrown as CommunicationError with its message.
            errorMessage = ex.Message;
            _logger.LogError(
                $"CreateSuitePlateExperiment generic exception: ErrorCode: {ServiceResponseCode.CommunicationError}, errorMessage: {errorMessage}");
            throw new ServiceException(ServiceResponseCode.CommunicationError, errorMessage);
        }

        // If no local plate has this barcode, the plate exists only in Suite and Success is
        // returned.
        var loadedPlateByBarcode = _flashPlateInfoRepository.GetPlateInfoByBarcode(plateNewData.Barcode);

        if (loadedPlateByBarcode is not null)
        {
            // The stored plate info is updated with the new data, including the uuid from Suite,
            // before locking.
            _flashPlateInfoRepository.UpdatePlateInfoByBarcode(plateNewData.Barcode, plateNewData);

            _logger.LogInfo(
                $"Linked loaded plate with newly created plate {plateNewData.Uuid} by barcode {plateNewData.Barcode}");

            // Unlike LinkPlateAsync, a pending unlock here throws instead of returning a response.
            if (_flashTaskRepository.HasPendingUnlockTasks(plateNewData.Uuid))
            {
                _logger.LogWarn("Plate lock rejected. Plate has synchronization tasks.");
                throw new ServiceException(ServiceResponseCode.PlateLockRejected, errorMessage);
            }

            var lockResult = await _plateSuiteService.TryGetPlateLockAsync(plateNewData);
            
            
            if (lockResult.ErrorStatus is ServiceResponseCode.Success or ServiceResponseCode.HwTimeout)
            {
                // Example: old data with PlateAlreadyLoaded has its status copied onto
                // plateNewData, so the bridge is notified; a plate created without old data skips
                // the bridge but still queues its lock task.
                if (PlateExist(plateNewData))
                {
                    _repositoryBridge.NotifyPlateAdded(lockResult);
                }

                await QueueLockPlateTask(lockResult.Uuid);
            }

            // Runs whatever the lock result was, so the sequencer gets the Ready run steps even
            // after a failed lock.
            ValidateAndSetPlateTasks(lockResult);

            var plateInfo = _taskSequencer.GetPlate(lockResult.Barcode);
            var topSealError = PlateAutomaticSealerHelper.SetTopSealErrorIfNeeded(plateInfo, lockResult,
                _hardwareInfo.DrawerModules);

            if (topSealError)
            {
                _logger.LogInfo($"Plate [barcode: {lockResult.Barcode}; uuid: {lockResult.Uuid}] top seal error set");
            }

            // The LED state follows the same rule as in LinkPlateAsync, but uses the lock result's
            // data.
            await _messageBus.PublishRequest(new LedEventRequest(initialPosition: plateInfo.InitialPosition,
                lockResult.PlateStatus,
                lockResult.ErrorStatus,
                lockResult.DpcrRunSteps.LastOrDefault()?.ErrorStatus ?? ServiceResponseCode.Success)
            );
            
            await _flashPlateUpdateNotifier.NotifyUpdatePlateByBarcode(lockResult.Barcode, lockResult);
        }

        return new ServiceResponse<string>(ServiceResponseCode.Success, string.Empty);
    }

    /// <summary>
    /// True only for a non-null plate whose ErrorStatus is PlateAlreadyLoaded; a null plate gives
    /// false.
    /// </summary>
    private static bool PlateExist(FlashPlateInfo plate)
    {
        return plate is
        {
            ErrorStatus: ServiceResponseCode.PlateAlreadyLoaded
        };
    }

    /// <summary>
    /// Checks run in order and the first failure wins; a null plate is reported as an empty
    /// barcode.
    /// </summary>
    private ServiceResponseCode PreValidate(FlashPlateInfo flashPlate, out string errorMessage)
    {
        if (string.IsNullOrEmpty(flashPlate?.Barcode))
        {
            errorMessage = "Barcode is empty.";
            return ServiceResponseCode.BarcodeFieldEmpty;
        }

        if (string.IsNullOrEmpty(flashPlate.Name))
        {
            errorMessage = "Name is empty.";
            return ServiceResponseCode.NameFieldEmpty;
        }

        if (flashPlate.DpcrRunSteps == null || flashPlate.DpcrRunSteps.Count == 0)
        {
            errorMessage = "dPcr Run Steps is empty.";
            return ServiceResponseCode.RunStepsEmpty;
        }

        errorMessage = string.Empty;
        return ServiceResponseCode.Success;
    }

    /// <summary>
    /// Adds the logged-in user at most once, matched by name, and does nothing when there is no
    /// user name. PlateOwners must be non-null.
    /// </summary>
    private void SetPlateOwner(FlashPlateInfo plate)
    {
        string userName = _loggedUserService.UserName;
        if (!string.IsNullOrWhiteSpace(userName) &&
            plate.PlateOwners.FirstOrDefault(x => x.Name == userName) == null)
        {
            plate.PlateOwners.Add(new PlateOwner(userName, _loggedUserService.UserId));
        }
    }

    /// <summary>
    /// Writes a Ready task for the given activity. An empty uuid gives a task with no plate id, and
    /// a uuid missing from the database throws before anything is written.
    /// </summary>
    private async Task CreateSynchronizationTask(string plateUuid, SynchronizationActivityEnum synchronizationActivity)
    {
        var synchronizationTask = new Flash.Storages.Entities.Models.SynchronizationTask
        {
            SynchronizationActivity = synchronizationActivity,
            SynchronizationStatus = SynchronizationStatusEnum.Ready,
            RunStepId = -1
        };

        if (!string.IsNullOrEmpty(plateUuid))
        {
            synchronizationTask.FlashPlateId = await _flashPlateRepository.GetFlashPlateId(plateUuid)
                ?? throw new InvalidOperationException($"Plate {plateUuid} not found in DB!");
        }

        await _synchronizationTaskRepository.CreateAsync(synchronizationTask);
    }

    /// <summary>
    /// Builds plate info from local data only: a missing microplate reference gives 0 rows, 0
    /// columns and a null type, and a missing expiry gives DateTime.MinValue. The run step list is
    /// always empty.
    /// </summary>
    private static FlashPlateInfo ToPlateInfoFailRetrieval(IPlate plate)
    {
        var microplateData = plate.PlateInfo.MicroplateReference;
        var flashPlateInfo = new FlashPlateInfo
        {
            Barcode = plate.PlateInfo.Barcode,
            NumberOfColumns = microplateData?.ColDefinition.Count ?? 0,
            NumberOfRows = microplateData?.RowDefinition.Count ?? 0,
            PlateType = microplateData?.PlateType,
            ErrorStatus = plate.ErrorStatus,
            ExpirationDate = plate.Metadata?.Expiration?.ExpiryDate ?? DateTime.MinValue,
            DpcrRunSteps = new List<RunStepBase>(0),
            PlateStatus = plate.ExecutionState,
        };

        return flashPlateInfo;
    }
}
