/*
 * Keeps the stored plate records, UI notifications, LED and audio requests, progress estimates and
 * lifetime and audit logs in step with plate and run-step events. Task sequencer events (plate
 * added, reloaded, removed, state changed, priority changed, calibration plate added) and run-step
 * state messages arrive through handlers wired in the constructor and in Handle. Most handlers
 * look up the stored FlashPlateInfo by drawer module ID and slot, copy the live plate's state onto
 * it, then push it to the update notifier and the repository bridge. On a state change, the
 * transition is logged against the stored record before that record is overwritten, so the order
 * of those two calls matters. When a run stops in error, the origin lookup picks a module or
 * drawer slot and its error code for the lifetime log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.EventArguments;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.DataModel.RunSteps;
using Flash.DataModel.Suite;
using Flash.Features.Business.HumanMachineInterfaces.Abstractions.Audio.Bus;
using Flash.Features.Business.HumanMachineInterfaces.Abstractions.LED.Bus;
using Flash.Features.Business.InternalReporting.Abstractions;
using Flash.Features.Business.PlateCreating.Abstractions;
using Flash.Features.Business.PlateProcessing.Abstractions;
using Flash.Features.Business.PlateProcessing.Abstractions.TaskSequencer;
using Flash.Features.Business.PlateProcessing.Abstractions.TaskSequencer.PlatePriority;
using Flash.Features.LowLevel.AuditTrail.Abstractions;
using Flash.Features.LowLevel.Logging.Abstractions;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Infrastructure.Messaging.Abstractions.Messages;
using Flash.Module.Drawer;
using Flash.Module.Drawer.Interfaces;
using Talbetra.Flash.Common.Logger;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Flash.Storages.PlateStore.Abstractions;
using Flash.Features.Business.HardwareStatistics.Abstractions;
using Flash.Storages.Entities.Bridges;

namespace Flash.Features.Business.PlateProcessing.Core;

/// <summary>
/// Serves both the messaging bus and MediatR for run-step state messages; a single Handle method
/// satisfies both handler interfaces.
/// </summary>
internal sealed class FlashPlateInfoDataEventHub : IFlashPlateInfoDataEventHub,
                                                  IMessageHandler<RunStepStateChangedMessage<RunStepStateChangedData>>,
                                                  INotificationHandler<RunStepStateChangedMessage<RunStepStateChangedData>>
{
    private readonly ICSWLogger _logger;
    private readonly IMessageBus _messageBus;
    private readonly IBarcodesTracker _barcodesTracker;
    private readonly IHardwareInfo _hardwareInfo;
    /// <summary>
    /// Taken once from hardwareInfo.DrawerModules at construction; it is indexed by drawer module
    /// ID when resolving a plate's origin slot.
    /// </summary>
    private readonly IDrawerModule[] _drawerModules;
    private readonly ITaskSequencer _taskSequencer;
    private readonly IRepositoryBridge _repositoryBridge;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly IPlateProgressService _plateProgressService;
    private readonly IFlashPlateUpdateNotifier _flashPlateUpdateNotifier;
    private readonly IFlashPlateInfoRepository _flashPlateInfoRepository;
    private readonly IPlatesRunStatisticsService _platesRunStatisticsService;
    private readonly ILifetimePlateLogger _lifetimePlateLogger;
    private readonly IAuditTrailService _auditTrailService;

    public FlashPlateInfoDataEventHub(IRepositoryBridge repositoryBridge,
                                      ITaskSequencer taskSequencer,
                                      ICSWLogger logger,
                                      IFlashPlateInfoRepository flashPlateInfoRepository,
                                      IServiceScopeFactory serviceScopeFactory,
                                      IPlateProgressService plateProgressService,
                                      IFlashPlateUpdateNotifier flashPlateUpdateNotifier,
                                      IPlatesRunStatisticsService platesRunStatisticsService,
                                      IMessageBus messageBus,
                                      ILifetimePlateLogger lifetimePlateLogger,
                                      IBarcodesTracker barcodesTracker,
                                      IHardwareInfo hardwareInfo,
                                      IAuditTrailService auditTrailService)
    {
        logger.LogInfo("Creating new instance of FlashPlateInfoDataEventHub.");

        _logger = logger;
        _messageBus = messageBus;

        _taskSequencer = taskSequencer;
        _repositoryBridge = repositoryBridge;
        _serviceScopeFactory = serviceScopeFactory;
        _plateProgressService = plateProgressService;
        _flashPlateInfoRepository = flashPlateInfoRepository;
        _flashPlateUpdateNotifier = flashPlateUpdateNotifier;
        _platesRunStatisticsService = platesRunStatisticsService;
        _barcodesTracker = barcodesTracker;
        _hardwareInfo = hardwareInfo;
        _drawerModules = hardwareInfo.DrawerModules;
        _lifetimePlateLogger = lifetimePlateLogger;
        _auditTrailService = auditTrailService;

        // The hub reacts to the sequencer from construction onward, so every dependency above is
        // assigned before these subscriptions.
        taskSequencer.PlateAdded += TaskSequencer_OnPlateAdded;
        taskSequencer.ReloadPlateInfo += TaskSequencer_OnReloadPlateInfo;
        taskSequencer.PlateRemoved += TaskSequencer_PlateRemoved;
        taskSequencer.PlateStateChanged += TaskSequencer_PlateStateChanged;
        taskSequencer.PlatePriorityChanged += TaskSequencer_PlatePriorityChanged;
        taskSequencer.CalibrationPlateAdded += TaskSequencer_OnCalibrationPlateAdded;
    }

    public async Task Handle(RunStepStateChangedMessage<RunStepStateChangedData> notification, CancellationToken cancellationToken)
    {
        IPlate plate = notification.Data.Plate;
        string barcode = plate.PlateInfo.Barcode;
        RunStepBase runStep = notification.Data.RunStep;

        // Only a completed step forces its progress to full; other statuses skip straight to the
        // record refresh below.
        if (runStep.Status == Flash.DataModel.Tasks.TaskState.Completed)
        {
            int index = runStep.Index;

            // First throws if plate.RunSteps has no step with the message's index, so the
            // message's step must belong to this plate.
            Flash.DataModel.Tasks.TaskProgressInfo progressInfo = plate.RunSteps
                                                                       .First(p => p.Index == index)
                                                                       .GetTaskProgressInfoInstance();

            // Setting elapsed equal to the estimate marks the step as fully done, so the
            // recalculation that follows sees no time left on it.
            progressInfo.ElapsedStepTime = progressInfo.EstimatedTotalStepTime;

            await _plateProgressService.RecalculateEstimations($"Run step finished: {barcode}_{index}({runStep.TaskName})");
        }

        // The record is refreshed before notifying, so the UI and the repository bridge both
        // receive the plate's current status, error and remaining time.
        FlashPlateInfo flashPlateInfo = UpdatePlateInfoData(plate);
        
        await _flashPlateUpdateNotifier.NotifyUpdatePlateByBarcode(barcode, flashPlateInfo);
        _repositoryBridge.NotifyRunStepStateChanged(flashPlateInfo, runStep);
    }

    /// <summary>
    /// Calibration plates get a freshly built FlashPlateInfo rather than a repository lookup; it is
    /// pushed to the UI by position and drives the slot LED.
    /// </summary>
    private async void TaskSequencer_OnCalibrationPlateAdded(object sender, IPlate plate)
    {
        var calibrationPlate = new FlashPlateInfo
        {
            Barcode = plate.PlateInfo.Barcode,
            PlateType = plate.PlateInfo.MicroplateReference.PlateType,
            NumberOfColumns = (int)plate.PlateInfo.MicroplateReference.ColDefinition.Count,
            NumberOfRows = (int)plate.PlateInfo.MicroplateReference.RowDefinition.Count,
            ErrorStatus = plate.ErrorStatus,
            ExpirationDate = plate.Metadata?.Expiration?.ExpiryDate ?? DateTime.MinValue,
            DpcrRunSteps = new List<RunStepBase>(),
            PlateStatus = plate.ExecutionState
        };

        // Addressed by module ID and drawer slot, because this record is not fetched or updated
        // through the repository here.
        await _flashPlateUpdateNotifier.NotifyUpdatePlateAt(
            plate.InitialPosition.Module.ID, 
            plate.InitialPosition.DrawerSlot,
            calibrationPlate);
        
        await _messageBus.PublishRequest(new LedEventRequest(
            plate.InitialPosition,
            calibrationPlate.PlateStatus,
            calibrationPlate.ErrorStatus));
    }

    private async void TaskSequencer_OnPlateAdded(object sender, IPlate plate)
    {
        // The full plate list from the sequencer is passed each time, not only the added plate, so
        // progress estimates cover every plate in the instrument.
        await _plateProgressService.UpdatePlatesInInstrument(_taskSequencer.GetAllPlates().ToList());

        //find plate in registered plate suites
       using IServiceScope scope = _serviceScopeFactory.CreateScope();
        var plateSuiteService = scope.ServiceProvider.GetRequiredService<IPlateSuiteService>();
        await plateSuiteService.TryLinkPlateToSuite(plate);
    }

    /// <summary>
    /// Same steps as a plate being added: refresh the instrument plate list, then try to link the
    /// plate to a registered suite.
    /// </summary>
    private async void TaskSequencer_OnReloadPlateInfo(object sender, IPlate plate)
    {
        await _plateProgressService.UpdatePlatesInInstrument(_taskSequencer.GetAllPlates().ToList());

        //find plate in registered plate suites
        using IServiceScope scope = _serviceScopeFactory.CreateScope();
        var plateSuiteService = scope.ServiceProvider.GetRequiredService<IPlateSuiteService>();
        await plateSuiteService.TryLinkPlateToSuite(plate);
    }

    private async void TaskSequencer_PlatePriorityChanged(object sender, PlatePriorityChangedEventArgs e)
    {
        // Entries whose drawer and slot have no stored record are skipped silently.
        foreach (PlatePriorityChangedArg arg in e.NewPlatePriorities)
        {
            FlashPlateInfo plate = _flashPlateInfoRepository.GetPlateInfoByLocalization(arg.DrawerId, arg.SlotId);
            if (plate is not null)
            {
                plate.RunPriority = arg.NewPriority;
            }
        }

        // Estimates are recalculated once after all priorities are applied, not per plate.
        await _plateProgressService.RecalculateEstimations("Plates priority changed");
    }

    private async void TaskSequencer_PlateRemoved(object sender, PlateRemovedEventArgs plateRemovedEventArgs)
    {
        // Every failure in this handler is caught and logged, so an exception ends only this
        // handling and goes no further.
        try
        {
            _logger.LogInfo($"Start event handling, PlateRemovedEventArgs is not NULL: {plateRemovedEventArgs is not null}" +
                            $" and Plate is not NULL: {plateRemovedEventArgs?.Plate is not null}");

            await _plateProgressService.UpdatePlatesInInstrument(_taskSequencer.GetAllPlates().ToList());
            IPlate plate = plateRemovedEventArgs.Plate;
            // An LED request built with the position alone, without state or error, is sent for
            // the slot the plate leaves.
            await _messageBus.PublishRequest(new LedEventRequest(plate.InitialPosition));

            _logger.LogInfo($"InitialPosition.Module.ID: {plate?.InitialPosition?.Module.ID}, slot: {plate?.InitialPosition?.DrawerSlot}.");
            FlashPlateInfo plateInfo = _flashPlateInfoRepository.GetPlateInfoByLocalization(
                                          plate.InitialPosition.Module.ID,
                                          plate.InitialPosition.DrawerSlot);
            _logger.LogInfo($"Internal plate infos list: plateInfo is null ? {(plateInfo is null ? "plateInfo is null" : "plateInfo uuid: " + plateInfo.Uuid)}");
            // The UI slot is cleared whether or not a stored record with a Uuid is found.
            await _flashPlateUpdateNotifier.NotifyClearPlateAt(plate.InitialPosition.Module.ID, plate.InitialPosition.DrawerSlot);

            // If the event is originating from plate db list synchronization, the call to remove the plate from db will cause a loop
            // so, if the plate wasnt removed from plate list, but was simply re-queued, we won't remove it from the db
            if (plateInfo is not null && !string.IsNullOrEmpty(plateInfo.Uuid))
            {
                // Example: a record with Uuid set and PlatePositionChangedOnly true is reported
                // removed to the bridge but gets no unlock task; with PlatePositionChangedOnly
                // false it also queues QueueUnlockPlateTask for that Uuid.
                _repositoryBridge.NotifyPlateRemoved(plateInfo);

                if (!plateRemovedEventArgs.PlatePositionChangedOnly)
                {
                    using IServiceScope scope = _serviceScopeFactory.CreateScope();
                    // IPlateService is resolved from a scope that lives only for this block.
                    var service = scope.ServiceProvider.GetRequiredService<IPlateService>();
                    await service.QueueUnlockPlateTask(plateInfo.Uuid);
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError("An error occurred while handling plate removed event", e);
        }
    }

    private async void TaskSequencer_PlateStateChanged(object sender, PlateStateChangedEventArgs e)
    {
        // Must run before UpdatePlateInfoData: the log compares the stored status with the plate's
        // new state, and the update writes the new state onto the stored record.
        LogPlateStateChange(e);
        FlashPlateInfo flashPlateInfo = UpdatePlateInfoData(e.Plate);

        string barcode = flashPlateInfo.Barcode;
        // The LED gets the error status of the last run step; with no run steps it falls back to
        // Success.
        ServiceResponseCode lastTaskStatus = flashPlateInfo.DpcrRunSteps.LastOrDefault()?.ErrorStatus ?? ServiceResponseCode.Success;

        await _messageBus.PublishRequest(new LedEventRequest(
            e.Plate.InitialPosition,
            flashPlateInfo.PlateStatus,
            flashPlateInfo.ErrorStatus,
            lastTaskStatus));

        // Only the listed states trigger extra work; any other state goes straight to the optional
        // notification below.
        switch (flashPlateInfo.PlateStatus)
        {
            case PlateState.Waiting:
                await _plateProgressService.RecalculateEstimations(
                    $"Run requested for: {barcode}");
                break;
            case PlateState.Running:
                // Entering Running saves the plate and bumps the stored run counter; each Running
                // event received repeats both.
                await _repositoryBridge.SavePlateAsync(flashPlateInfo);
                _platesRunStatisticsService.IncreaseAndSavePlateRunCount();
                break;
            case PlateState.Completed:
                await _messageBus.PublishRequest(new AudioEventRequest(AudioEvent.RunCompleted));
                await _plateProgressService.RecalculateEstimations(
                    $"Run finished for: {barcode}");
                break;
            case PlateState.None:
            case PlateState.Aborted:
            case PlateState.Error:
            case PlateState.Failed:
                await _plateProgressService.RecalculateEstimations(
                    $"Run canceled for: {flashPlateInfo.Barcode}. PlateStatus: {flashPlateInfo.PlateStatus}" +
                    $"{(flashPlateInfo.ErrorStatus != ServiceResponseCode.Success ? $", ErrorStatus: {flashPlateInfo.ErrorStatus}" : "")}");
                break;
        }

        // The LED request and estimates above happen regardless; only the UI and bridge
        // notifications depend on WithNotification.
        if (e.WithNotification)
        {
            await _flashPlateUpdateNotifier.NotifyUpdatePlateByBarcode(barcode, flashPlateInfo);
            _repositoryBridge.NotifyPlateStateChanged(flashPlateInfo);
        }
    }

    /// <summary>
    /// Picks one lifetime log entry from the stored previous state and the plate's new state; the
    /// branches are checked in order and at most one fires.
    /// </summary>
    private void LogPlateStateChange(PlateStateChangedEventArgs plateStateChangedEventArgs)
    {
        IPlate plate = plateStateChangedEventArgs.Plate;

        // The stored record still holds the previous status and error here, since the caller has
        // not yet updated it.
        FlashPlateInfo lastPlateInfo = _flashPlateInfoRepository.GetPlateInfoByLocalization(
            plate.InitialPosition.Module.ID,
            plate.InitialPosition.DrawerSlot);

        string barcode = plate.PlateInfo.Barcode;

        _logger.LogInfo($"PlateStateChanged for {barcode}: {lastPlateInfo.PlateStatus}->{plate.ExecutionState}, ErrorStatus:{lastPlateInfo.ErrorStatus}, " +
                        $"DpcrRunSteps: [{string.Join("|", lastPlateInfo.DpcrRunSteps.Select(x => x.TaskName + ":" + x.ErrorStatus + "," + x.Status))}] " +
                        $"Plate error {plate.ErrorStatus}, IsProcessingStarted: {plate.IsProcessingStarted}, Plate location: {_barcodesTracker.GetModuleWithPlate(barcode)}.");

        // Example: stored Waiting and new Running logs a start; stored Running and new Running
        // logs nothing, because the helpers require an actual change.
        if (IsPlateSwitchedToRunning(lastPlateInfo, plate))
        {
            _lifetimePlateLogger.LogStart(plate.PlateInfo.Barcode);
        }
        else if (IsPlateSwitchedToCompleted(lastPlateInfo, plate))
        {
            _lifetimePlateLogger.LogStop(plate.PlateInfo.Barcode);
        }
        else if (plate.IsProcessingStarted)
        {
            if (IsPlateSwitchedToError(plate, lastPlateInfo))
            {
                LogToAuditTrailTaskError(plate);

                string? originModuleName = GetPlateOriginModuleNameAndStatus(lastPlateInfo, plate, out ServiceResponseCode? errorCode);
                _lifetimePlateLogger.LogStopError(barcode: barcode, instrumentErrorCode: plate.ErrorStatus, moduleName: originModuleName, moduleErrorCode: errorCode);
            }
            else if (IsPlateSwitchToAborted(plate, lastPlateInfo))
            {
                _lifetimePlateLogger.LogAbort(plate.PlateInfo.Barcode);
            }
        }
        else if (IsPlateSwitchedToFailed(plate, lastPlateInfo) || IsPlateSwitchToStopped(plate, lastPlateInfo))
        {
            LogToAuditTrailTaskError(plate);
            _lifetimePlateLogger.LogUnableToStart(barcode, plate.ErrorStatus);
        }
    }

    /// <summary>
    /// Resolves which module or drawer slot a failed plate is attributed to, and its error code,
    /// checking in order: barcode read errors, a failed imaging step, the tracked module, then the
    /// drawer position.
    /// </summary>
    private string? GetPlateOriginModuleNameAndStatus(FlashPlateInfo lastPlateInfo, IPlate plate, out ServiceResponseCode? errorCode)
    {
        string barcode = plate.PlateInfo.Barcode;
        
        string? originModuleName = _barcodesTracker.GetModuleWithPlate(barcode);
        PlatePositionAtDrawer? positionAtDrawer = _barcodesTracker.SearchBarcodeInDrawer(barcode);
        
        // Barcode read and malformed barcode errors take a separate path that reports the slot or
        // module where retrieval failed.
        if (plate.ErrorStatus is ServiceResponseCode.BarcodeScannerReadError or ServiceResponseCode.DrawerPlacementMalformedBarcode)
        {
            return GetPlateOriginForRetrievingError(out errorCode, originModuleName, positionAtDrawer);
        }

        RunStepBase? step = GetLastProcessingStep(lastPlateInfo);

        // A failed imaging step that was not merely stopped, with the plate back in a drawer,
        // blames the imager.
        if (step is ImagingRunStep && step.ErrorStatus != ServiceResponseCode.Success &&
            step.Status != Flash.DataModel.Tasks.TaskState.Stopped && _barcodesTracker.IsPlateInDrawer(barcode))
        {
            errorCode = _hardwareInfo.ImagerModule.ErrorCode;
            return _hardwareInfo.ImagerModule.Name;
        }

        ServiceResponseCode? moduleErrorCode = GetModuleFromName(originModuleName)?.ErrorCode;

        // A tracked module is used only if a module with that exact name exists and reports a
        // non-null error code; otherwise the search falls through to the drawer.
        if (moduleErrorCode is not null)
        {
            errorCode = moduleErrorCode;

            return originModuleName;
        }

        // Neither a module error nor a drawer position was found, so the tracked name, possibly
        // null, is returned with no error code.
        if (positionAtDrawer is null)
        {
            _logger.LogWarn($"Unable to locate plate {barcode}({lastPlateInfo.Uuid}) origin in any module or drawer to report proper lifetime information.");

            errorCode = null;
            return originModuleName;
        }

        originModuleName = positionAtDrawer.GetTargetName();
        // Skip plus FirstOrDefault treats the ID as a zero-based index and yields null instead of
        // throwing when it is past the end.
        IDrawerModule? module = _drawerModules.Skip(positionAtDrawer.Module.ID).FirstOrDefault();
        ServiceResponseCode? slotErrorCode = module?.Slots.Skip(positionAtDrawer.DrawerSlot).FirstOrDefault()?.Status;

        // A target name or a slot status is enough to report the slot; the error code may still be
        // null when only the name is known.
        if (originModuleName is not null || slotErrorCode is not null)
        {
            errorCode = slotErrorCode;

            return originModuleName;
        }

        // Last resort builds a one-based drawer name: module ID 0 gives "Drawer1", with the whole
        // drawer's error code.
        originModuleName = $"Drawer{positionAtDrawer.Module.ID + 1}";
        errorCode = module?.ErrorCode;

        return originModuleName;
    }

    private string? GetPlateOriginForRetrievingError(out ServiceResponseCode? errorCode, string? originModuleName, PlatePositionAtDrawer? positionAtDrawer)
    {
        // With no tracked module and a known drawer position, the slot's status is preferred; if
        // the slot cannot be found the drawer module's error code is used.
        if (string.IsNullOrEmpty(originModuleName) && positionAtDrawer is not null)
        {
            IDrawerModule? drawerModule = _drawerModules.Skip(positionAtDrawer.Module.ID).FirstOrDefault();
            IDrawerSlot? drawerSlot = drawerModule?.Slots?.Skip(positionAtDrawer.DrawerSlot).FirstOrDefault();
            errorCode = drawerSlot != null ? drawerSlot.Status : drawerModule?.ErrorCode;
            originModuleName = positionAtDrawer.GetTargetName();
        }
        else
        {
            // Otherwise the name is resolved against all modules; if none matches, both the name
            // and the error code come back null.
            IModule? module = GetModuleFromName(originModuleName);
            originModuleName = module?.Name;
            errorCode = module?.ErrorCode;
        }

        return originModuleName;
    }

    /// <summary>
    /// Exact, case-sensitive name match returning the first module found, or null when no module
    /// matches, including a null name.
    /// </summary>
    private IModule GetModuleFromName(string moduleName)
    {
        return _hardwareInfo.AllModules.FirstOrDefault(m => m.Name == moduleName);
    }

    /// <summary>
    /// Needs a stored record at the plate's drawer position; five live fields are copied onto it
    /// and the same record is returned for notifying.
    /// </summary>
    private FlashPlateInfo UpdatePlateInfoData(IPlate plate)
    {
        FlashPlateInfo plateInfo = _flashPlateInfoRepository.GetPlateInfoByLocalization(
            plate.InitialPosition.Module.ID,
            plate.InitialPosition.DrawerSlot);

        plateInfo.ErrorStatus = plate.ErrorStatus;
        plateInfo.PlateStatus = plate.ExecutionState;
        plateInfo.RunPriority = plate.PlateInfo.Priority;
        plateInfo.RemainingTime = plate.PlateRemainTime;
        plateInfo.RunBy = plate.RunBy;

        return plateInfo;
    }

    private void LogToAuditTrailTaskError(IPlate plate)
    {
        // The audit entry uses the plate's Uuid as subject and records the error both as its
        // integer value and as its enum name.
        _logger.LogInfo($"Log instrument error to Audit Trail [subjectId={plate.PlateInfo.Uuid}, errorCode={(int)plate.ErrorStatus}, errorName={plate.ErrorStatus}]");
        _auditTrailService.AuditInstrumentError(plate.PlateInfo.Uuid, ((int)plate.ErrorStatus).ToString(), plate.ErrorStatus.ToString());
    }

    private static RunStepBase? GetLastProcessingStep(FlashPlateInfo lastPlateInfo)
    {
        return lastPlateInfo.DpcrRunSteps.LastOrDefault(step => step.Status != Flash.DataModel.Tasks.TaskState.ToDo);
    }

    /// <summary>
    /// These helpers report a change only when the stored status differs from the new one, so
    /// repeated events in the same state do not log twice.
    /// </summary>
    private static bool IsPlateSwitchedToCompleted(FlashPlateInfo lastPlateInfo, IPlate plate)
    {
        return lastPlateInfo.PlateStatus != PlateState.Completed && plate.ExecutionState == PlateState.Completed;
    }

    private static bool IsPlateSwitchedToRunning(FlashPlateInfo lastPlateInfo, IPlate plate)
    {
        return lastPlateInfo.PlateStatus != PlateState.Running && plate.ExecutionState == PlateState.Running;
    }

    private static bool IsPlateSwitchedToFailed(IPlate plate, FlashPlateInfo lastPlateInfo)
    {
        return lastPlateInfo.PlateStatus != PlateState.Failed && plate.ExecutionState == PlateState.Failed;
    }

    /// <summary>
    /// Needs both a non-Success error status and a fresh switch to Stopped or Failed; a stop
    /// without an error does not count.
    /// </summary>
    private static bool IsPlateSwitchedToError(IPlate plate, FlashPlateInfo lastPlateInfo)
    {
        return plate.ErrorStatus != ServiceResponseCode.Success && (IsPlateSwitchToStopped(plate, lastPlateInfo) || IsPlateSwitchedToFailed(plate, lastPlateInfo));
    }

    /// <summary>
    /// Only an abort coming straight from Preparing counts; aborts from other states return false.
    /// </summary>
    private static bool IsPlateSwitchToAborted(IPlate plate, FlashPlateInfo lastPlateInfo)
    {
        return lastPlateInfo.PlateStatus == PlateState.Preparing && plate.ExecutionState == PlateState.Aborted;
    }

    private static bool IsPlateSwitchToStopped(IPlate plate, FlashPlateInfo lastPlateInfo)
    {
        return lastPlateInfo.PlateStatus != PlateState.Stopped && plate.ExecutionState == PlateState.Stopped;
    }
}
