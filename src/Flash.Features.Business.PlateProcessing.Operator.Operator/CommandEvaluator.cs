/*
 * Decides whether a plate's next task can start now and, if it can, builds the matching command
 * object: a plate move, prime-and-roll, thermocycle or imaging command, wired to the live modules.
 * Each creation path first calls IsCommonPTIRPrereqSatisfied, which finds the plate through the
 * active command or the drawer tracker. It reads the hand sensor, then checks the drawer slot, the
 * origin module and the hand. After that, each path checks its own target module. Along the way,
 * sensor readings are compared with the commands the system is tracking, and any mismatch puts a
 * temporary error on that module. A null command means "not now", and the reason is returned
 * through an out ServiceResponseCode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Operator.Commands;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ImagingCommand;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ImagingCommand.ImageManager;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.MovePlateCommand;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.PrimeAndRollCommand;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ThermocycleCommand;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using Flash.Features.Business.PlateProcessing.Operator.Operator.State;
using Flash.Features.Business.PlateProcessing.Operator.Operator.Validation;
using Flash.Features.LowLevel.AuditTrail.Abstractions;
using Flash.Features.LowLevel.AutoFocus.Abstractions;
using Flash.Features.LowLevel.ImagingPosition.Abstractions;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Module.Common.States;
using Flash.Module.Drawer;
using Flash.Module.Drawer.Interfaces;
using Flash.Module.Hand;
using Flash.Module.Imager;
using Flash.Module.Thermocycler;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.PlateStore.Abstractions;
using Flash.Utils.FileSystem;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.PlateProcessing.Operator.Operator;

/// <summary>
/// Holds no plate state of its own: every check reads module state and tracker data fresh on each
/// call, so two calls in a row can give different answers.
/// </summary>
internal sealed class CommandEvaluator
{
    /// <summary>
    /// TryCreatePcrCommand refuses a task once its execution count is above this value. For
    /// example, a count of 4 is refused and a count of 3 is still allowed.
    /// </summary>
    private const int MaxTaskExcecutionCount = 3;

    /// <summary>
    /// Used in two ways: it is passed to every created command as its notifier, and its
    /// InvalidPlatePosition is read to block a drawer or imaging work.
    /// </summary>
    private readonly NormalOperator _operator;

    /// <summary>
    /// Maps both barcodes and modules to the command currently working on them. That mapping is how
    /// the expected plate locations are known.
    /// </summary>
    private readonly ICommandsContainer _commandsContainer;

    /// <summary>
    /// Gives the drawer slot a barcode is tracked in. A null result means the plate must be
    /// rescanned before anything is planned for it.
    /// </summary>
    private readonly IBarcodesTracker _barcodesTracker;

    private readonly IModulesAccessor _modules;

    private readonly ITcCompatibilityChecker _tcCompatibilityChecker;

    private readonly ICSWLogger _logger;

    /// <summary>
    /// This and the file-system, PNG metadata, frame saver, autofocus, hand position and imaging
    /// channel services are only handed on to ImagingCommand here. The audit trail service goes
    /// only to ThermocycleCommand.
    /// </summary>
    private readonly ICacheService _cacheService;

    private readonly IFileSystemUtility _fileSystemUtility;

    private readonly IPngMetadataHelper _pngFileService;

    private readonly ICapturedFrameSaver _capturedFrameSaver;

    private readonly IAuditTrailService _auditTrailService;

    private readonly IMessageBus _messageBus;

    private readonly ICameraAutoFocusService _autoFocusService;

    private readonly IImagingHandPositionService _imagingHandPositionService;

    private readonly IImagingChannelsProvider _imagingChannelsProvider;

    private readonly string _resultDirectory;

    /// <summary>
    /// Stores each dependency as given, with no null checks. The operator parameter becomes the
    /// notifier field.
    /// </summary>
    public CommandEvaluator(
        IModulesAccessor modulesAccessor,
        ICommandsContainer commandsContainer,
        IBarcodesTracker barcodesTracker,
        ITcCompatibilityChecker tcCompatibilityChecker,
        NormalOperator commandNotifier,
        string resultDirectory,
        ICSWLogger logger,
        ICacheService cacheService,
        IFileSystemUtility fileSystemUtility,
        IPngMetadataHelper pngFileService,
        ICapturedFrameSaver capturedFrameSaver,
        IAuditTrailService auditTrailService,
        IMessageBus messageBus,
        ICameraAutoFocusService autoFocusService,
        IImagingHandPositionService imagingHandPositionService,
        IImagingChannelsProvider imagingChannelsProvider)
    {
        _modules = modulesAccessor;
        _commandsContainer = commandsContainer;
        _barcodesTracker = barcodesTracker;
        _tcCompatibilityChecker = tcCompatibilityChecker;
        _operator = commandNotifier;
        _resultDirectory = resultDirectory;
        _logger = logger;
        _cacheService = cacheService;
        _fileSystemUtility = fileSystemUtility;
        _pngFileService = pngFileService;
        _capturedFrameSaver = capturedFrameSaver;
        _auditTrailService = auditTrailService;
        _messageBus = messageBus;
        _autoFocusService = autoFocusService;
        _imagingHandPositionService = imagingHandPositionService;
        _imagingChannelsProvider = imagingChannelsProvider;
    }

    /// <summary>
    /// Prefers the position reported by a running command, because the drawer tracker only knows
    /// the drawer slot. It falls back to the drawer lookup when no command holds the barcode, and
    /// in that case the out command is null.
    /// </summary>
    public PlatePosition? GetCurrentPlatePosition(string barcode, out INormalProtocolCommand? protocolCommand)
    {
        protocolCommand = _commandsContainer.GetCommand(barcode);
        return protocolCommand != null ? protocolCommand.CurrentPlatePosition : _barcodesTracker.SearchBarcodeInDrawer(barcode);
    }

    /// <summary>
    /// Plans a move of the plate back into its tracked drawer slot. The returned code can stay
    /// Success even when null is returned, for example when the plate or slot is not found, or when
    /// the destination is occupied or busy.
    /// </summary>
    public MovePlateCommand? TryCreateMovePlateCommand(MovePlateTask task, out ServiceResponseCode code)
    {
        // The shared check also runs the hand sensor validation. A null position here is not final
        // on its own: the later pattern checks treat null as failing.
        PlatePosition? platePositionAtDrawer = IsCommonPTIRPrereqSatisfied(task.PlateInfo.Barcode, out code, out _);
        // Matches only a non-hand module that is excluded. A null position gives null, which fails
        // the property pattern, so it does not take this branch.
        if (platePositionAtDrawer?.Module is not IHandModule and {Excluded: true})
        {
            code = ServiceResponseCode.ModuleIsExcluded;
            return null;
        }

        // This same tracked drawer slot is the destination. CreateMovePlateCommand repeats this
        // lookup to find the drawer module.
        PlatePositionAtDrawer? toPlatePosition = _barcodesTracker.SearchBarcodeInDrawer(task.PlateInfo.Barcode);
        if (toPlatePosition is null)
        {
            _logger.LogInfo("Cannot Find plate position in drawer, system need to rescan plates and make sure it is still there.");
            return null;
        }

        IDrawerModule destinationDrawerModule = _modules.DrawerModules[toPlatePosition.Module.ID];
        string taskLoggerPrepend = $"{task.GetType().Name} {task.PlateInfo.Barcode},";
        // Reads the destination slot's presence sensor. A read error aborts the move, whatever the
        // sensor value returned.
        bool hasPlate = destinationDrawerModule.IsPlateExist(toPlatePosition.DrawerSlot, out var errorCode);
        if (errorCode != ServiceResponseCode.Success)
        {
            // Keeps an earlier failure code from the shared check, and only replaces Success with
            // the sensor error.
            if (code == ServiceResponseCode.Success)
            {
                code = errorCode;
            }

            _logger.LogInfo($"{taskLoggerPrepend} Cannot return plate. Error occurred while reading plate presence sensor");
            // A plate held by the hand cannot be put down if the slot sensor can't be read, so the
            // hand module itself is marked faulted.
            if (platePositionAtDrawer?.Module?.ModuleType == ModuleType.Hand)
            {
                _logger.LogError($"The plate {task.PlateInfo.Barcode} is on hand module but cannot be returned to the drawer because of" +
                                 $" faulty sensor ({errorCode}). Mark hand module as faulted since it will not be able to do anything.");
                _modules.HandModule.SetFault(errorCode);
            }

            return null;
        }

        // A plate that is still in the drawer is expected to show up in its own slot, so occupancy
        // only blocks when the plate is elsewhere. A null origin also counts as "elsewhere".
        if (platePositionAtDrawer?.Module?.ModuleType != ModuleType.Drawer && hasPlate)
        {
            _logger.LogInfo($"{taskLoggerPrepend} Cannot return plate. Destination slot has plate.");
            return null;
        }

        // Needs a retracted, unbooked destination drawer and an origin module that is not
        // excluded. A null origin fails because Excluded == false is not true for null.
        if (destinationDrawerModule is
                {
                    CurrentState: DrawerModuleState.IdleRetracted,
                    Booked: false
                } &&
            platePositionAtDrawer is
            {
                // A faulted imager is still accepted as an origin, so a plate can be taken out of
                // it.
                Module: { IsFaulted: false } or { ModuleType: ModuleType.Imager }
            } &&
            platePositionAtDrawer?.Module?.Excluded == false)
        {
            _logger.LogInfo($"{taskLoggerPrepend} check Ok!");
            return CreateMovePlateCommand(platePositionAtDrawer, toPlatePosition, task, _operator);
        }

        _logger.LogInfo($"{taskLoggerPrepend} check Failed! drawerState={destinationDrawerModule.CurrentState} drawerBooked={destinationDrawerModule.Booked} " +
                        $"platePos={platePositionAtDrawer} isPlatePosFault={platePositionAtDrawer?.Module?.IsFaulted} code={code} excluded={platePositionAtDrawer?.Module?.Excluded}");
        return null;
    }

    /// <summary>
    /// Does no readiness checks of its own. The destination drawer module comes from the barcode's
    /// tracked drawer slot, not from the to argument, and the result is null when that slot is
    /// unknown.
    /// </summary>
    public MovePlateCommand? CreateMovePlateCommand(
        PlatePosition from,
        PlatePosition to,
        MovePlateTask movePlateTask,
        ITriggerNotifier? notifier = null)
    {
        PlatePositionAtDrawer? toPlatePosition = _barcodesTracker.SearchBarcodeInDrawer(movePlateTask.PlateInfo.Barcode);
        if (toPlatePosition is null)
        {
            _logger.LogInfo("Cannot Find plate position in drawer, system need to rescan plates and make sure it is still there.");
            return null;
        }

        IDrawerModule destinationDrawerModule = _modules.DrawerModules[toPlatePosition.Module.ID];
        return new MovePlateCommand(
            _modules.HandModule,
            from,
            to,
            movePlateTask,
            destinationDrawerModule,
            notifier,
            _modules.ThermoCyclerModules,
            _modules.BarcodeScannerModule,
            _logger,
            _messageBus,
            _barcodesTracker);
    }

    /// <summary>
    /// Entry point for the progressive tasks. It routes to the type-specific builder, then checks
    /// that modules needed by the plate's later tasks are not faulted. busyTargetModules is often
    /// null even though its type is not nullable, so callers must check it.
    /// </summary>
    public IPCRCommand? TryCreatePcrCommand(ProgressiveTaskBase task, out ServiceResponseCode code, out IEnumerable<IModule> busyTargetModules)
    {
        // Too many earlier attempts are reported as ModuleIsExcluded without looking at any
        // module.
        if (task.ExecutionCountManager.ExecutionCount > MaxTaskExcecutionCount)
        {
            code = ServiceResponseCode.ModuleIsExcluded;
            busyTargetModules = null!;
            return null;
        }

        IPCRCommand? command;
        switch (task)
        {
            case PrimeAndRollTask primeAndRollTask:
                {
                    command = TryCreatePrimeAndRollCommand(primeAndRollTask, out code, out IModule? busyTargetModule);
                    // Wraps the single occupied primer roller in an array. If nothing was reported
                    // busy, this is null, not an empty sequence.
                    busyTargetModules = busyTargetModule != null ? new[] { busyTargetModule } : null!;
                    break;
                }
            case ThermocycleTask thermocycleTask:
                {
                    command = TryCreateThermocycleCommand(thermocycleTask, out code, out busyTargetModules);
                    break;
                }
            case ImagingTask imagingTask:
                {
                    busyTargetModules = null!;
                    command = TryCreateImagingCommand(imagingTask, out code);
                    break;
                }
            default:
                // Any other task type throws here, so only these three task types may reach this
                // method.
                throw new NotSupportedException();
        }

        // Only runs when creation succeeded or failed with Success. The first faulty module found
        // for a remaining task replaces the code and throws away the built command by returning
        // null.
        if (code == ServiceResponseCode.Success)
        {
            _logger.LogDebug("Check if required module if remaining task does not contain faulty module.");
            foreach (TaskWithPlateBase remainingTask in task.PlateInfo.RemainingTask)
            {
                code = CheckIfRequiredModuleIsFaulted(remainingTask);
                if (code != ServiceResponseCode.Success)
                {
                    _logger.LogInfo($"Required module for Task : {remainingTask} is faulty ({code}).");
                    return null;
                }
            }
        }

        return command;
    }

    /// <summary>
    /// Gives Success when a later task could still run. For thermocycling, one healthy unit is
    /// enough. For imaging, both the imager and every drawer must be unfaulted.
    /// </summary>
    private ServiceResponseCode CheckIfRequiredModuleIsFaulted(TaskWithPlateBase task)
    {
        switch (task)
        {
            case PrimeAndRollTask:
                return _modules.PrimerRollerModule.ErrorCode;
            case ThermocycleTask:
                // When every unit is faulted, the first unit's error code stands for the group.
                return _modules.ThermoCyclerModules.Any(x => x.IsFaulted is false) ? ServiceResponseCode.Success : _modules.ThermoCyclerModules[0].ErrorCode;
            case ImagingTask:
                // The imager's own error wins. Otherwise the first faulted drawer's error is used,
                // and with none faulted the result is Success.
                return _modules.ImagerModule.IsFaulted ? _modules.ImagerModule.ErrorCode : Array.Find(_modules.DrawerModules, x => x.IsFaulted)?.ErrorCode ?? ServiceResponseCode.Success;
            default:
                return ServiceResponseCode.Success;
        }
    }

    /// <summary>
    /// Handles only the primer roller and the thermocycler and throws for any other module type. So
    /// ValidatePlateInModule must only be given those two.
    /// </summary>
    private static ServiceResponseCode GetNotDetectedErrorCode(IModule module) => module.ModuleType switch
    {
        ModuleType.PrimerRoller => ServiceResponseCode.PrimerRollerPlateNotDetected,
        ModuleType.Thermocycler => ServiceResponseCode.TcPlateNotDetected,
        _ => throw new Exception($"Not handled module type. {module.ModuleType}")
    };

    private static ServiceResponseCode GetStillDetectedErrorCode(IModule module) => module.ModuleType switch
    {
        ModuleType.PrimerRoller => ServiceResponseCode.PrimerRollerPlateStillDetected,
        ModuleType.Thermocycler => ServiceResponseCode.TcPlateStillDetected,
        _ => throw new Exception($"Not handled module type. {module.ModuleType}")
    };

    /// <summary>
    /// Builds the command only when the plate's origin is healthy, the primer roller is ready to
    /// unclamp and unbooked, and the sensor reports no plate in it. If it holds a plate, it is
    /// returned as the busy target.
    /// </summary>
    private PrimeAndRollCommand? TryCreatePrimeAndRollCommand(PrimeAndRollTask task, out ServiceResponseCode code, out IModule? busyTargetModule)
    {
        string taskLoggerPrepend = $"{task.GetType().Name} {task.PlateInfo.Barcode},";
        _logger.LogDebug($"{taskLoggerPrepend} task='{task}'");

        // An excluded primer roller ends the check before the shared check runs, so no sensor
        // validation happens.
        if (_modules.PrimerRollerModule.Excluded)
        {
            busyTargetModule = null;
            code = ServiceResponseCode.ModuleIsExcluded;
            return null;
        }

        PlatePosition? fromPlatePosition = IsCommonPTIRPrereqSatisfied(task.PlateInfo.Barcode, out code, out _);
        // A null sensor value is treated as empty. A read error replaces the code and stops the
        // check.
        bool hasPr = _modules.PrimerRollerModule.HasPlate(out ServiceResponseCode prErrorCode) ?? false;
        if (prErrorCode != ServiceResponseCode.Success)
        {
            busyTargetModule = null;
            code = prErrorCode;
            _logger.LogWarn($"{taskLoggerPrepend} Error occurred while reading primer roller plate sensor value.");
            return null;
        }

        // May put a temporary error on the primer roller when its sensor disagrees with the
        // tracked commands.
        ValidatePlateInModule(hasPr, _modules.PrimerRollerModule);
        // Read after the validation, so the code reflects whatever fault state the module has at
        // this point. It takes priority over the shared check's code.
        code = _modules.PrimerRollerModule.IsFaulted ? _modules.PrimerRollerModule.ErrorCode : code;

        busyTargetModule = null;
        // A null origin fails here because null == false is not true. The code itself is not
        // tested before the command is created.
        if (fromPlatePosition?.Module.IsFaulted == false &&
            _modules.PrimerRollerModule.IsReadyToUnclamp() &&
            !_modules.PrimerRollerModule.Booked)
        {
            if (!hasPr)
            {
                _logger.LogInfo(taskLoggerPrepend + " check OK!");
                return new PrimeAndRollCommand(
                    _modules.PrimerRollerModule,
                    _modules.HandModule,
                    task,
                    fromPlatePosition,
                    _operator,
                    _modules.ThermoCyclerModules,
                    _modules.BarcodeScannerModule,
                    _logger,
                    _messageBus,
                    _barcodesTracker);
            }

            // The unit is otherwise ready and only occupied, so it is reported to the caller.
            // Execution then falls through to the general failure log and returns null.
            busyTargetModule = _modules.PrimerRollerModule;
            _logger.LogInfo($"{taskLoggerPrepend} check FAILED! PR module has plate, code={code}, busyTargetModule={busyTargetModule.Name}. Possible optimization.");
        }

        _logger.LogInfo($"{taskLoggerPrepend} check FAILED! commonPrereq={fromPlatePosition != null} primer_hasPlate={hasPr} code={code} " +
                        $"primer_state={_modules.PrimerRollerModule.CurrentState} primer_booked={_modules.PrimerRollerModule.Booked}");
        return null;
    }

    /// <summary>
    /// Picks the first thermocycler that is capable, not excluded, ready to unclamp, unbooked and
    /// reads empty. When every candidate is occupied, the candidates, or the imager when the plate
    /// sits there, are returned as busy targets.
    /// </summary>
    private ThermocycleCommand? TryCreateThermocycleCommand(ThermocycleTask task, out ServiceResponseCode code, out IEnumerable<IModule> busyTargetModules)
    {
        string taskLoggerPrepend = $"{task.GetType().Name} {task.PlateInfo.Barcode},";
        _logger.LogDebug($"{taskLoggerPrepend} task='{task}'");

        // All() is true for an empty array, so having no thermocyclers at all is also reported as
        // ModuleIsExcluded.
        if (_modules.ThermoCyclerModules.All(c => c.Excluded))
        {
            busyTargetModules = null!;
            code = ServiceResponseCode.ModuleIsExcluded;
            return null;
        }

        PlatePosition? fromPlatePosition = IsCommonPTIRPrereqSatisfied(task.PlateInfo.Barcode, out code, out _);
        busyTargetModules = null!;

        // Sensor errors are ignored here, and a null reading counts as empty. The explicit
        // TCModule loop type casts each element.
        foreach (TCModule tc in _modules.ThermoCyclerModules)
        {
            bool hasTc = tc.HasPlate(out ServiceResponseCode _) ?? false;
            ValidatePlateInModule(hasTc, tc);
        }

        // Capability is judged against the task's cycles by the compatibility checker. Excluded
        // units are dropped first.
        ITCModule[] tcList =
            Array.FindAll(_modules.ThermoCyclerModules, x => x.Excluded == false && _tcCompatibilityChecker.CheckTcModuleCapability(task.Cycles, x) == ServiceResponseCode.Success);

        if (tcList.Length == 0)
        {
            // With no capable unit, the first unit's error code is returned, which may itself be
            // Success.
            code = _modules.ThermoCyclerModules[0].ErrorCode;
            _logger.LogInfo($"{taskLoggerPrepend} check FAILED! No module capable of running this task is available, code={code}");
            return null;
        }

        // The debug string records the state and booking of each capable unit before narrowing, so
        // the failure log shows why they were rejected.
        if (fromPlatePosition?.Module.IsFaulted == false)
        {
            string debug = string.Empty;
            foreach (TCModule tc in tcList)
            {
                debug += $"| {tc.CurrentState} | {tc.Booked}";
            }

            tcList = Array.FindAll(tcList, x => x.IsReadyToUnclamp() && !x.Booked);
            if (tcList.Length == 0)
            {
                _logger.LogInfo($"{taskLoggerPrepend} check FAILED! No homed/clamped and unbooked modules available, code={code} debug={debug}");
                return null;
            }

            // is false skips units whose sensor returns null, so an unreadable unit is never
            // chosen as empty.
            ITCModule? readyTc = Array.Find(tcList, x => x.HasPlate(out ServiceResponseCode _) is false);
            if (readyTc != null)
            {
                _logger.LogInfo(taskLoggerPrepend + " check OK!");
                return new ThermocycleCommand(
                    _modules.HandModule,
                    readyTc,
                    task,
                    fromPlatePosition,
                    _operator,
                    _modules.ThermoCyclerModules,
                    _modules.BarcodeScannerModule,
                    _logger,
                    _auditTrailService,
                    _messageBus,
                    _barcodesTracker);
            }

            // Every unit left in tcList is ready and unbooked but not known to be empty. For
            // example, two ready units that both hold plates are both reported.
            busyTargetModules = fromPlatePosition.Module is ImagerModule ? new IModule[] { _modules.ImagerModule } : tcList;
            _logger.LogInfo($"{taskLoggerPrepend} check FAILED! TC module has plate, code={code}, busyTargetModule={string.Join(", ", busyTargetModules.Select(c => c.Name))}. Possible optimization.");
        }

        _logger.LogInfo($"{taskLoggerPrepend} check FAILED! No free module available, code={code} commonPrereq={fromPlatePosition != null}");
        return null;
    }

    /// <summary>
    /// Imaging needs the whole system quiet: every drawer retracted and unbooked, the imager idle
    /// and unbooked, and no invalid plate position flagged on the operator.
    /// </summary>
    private ImagingCommand? TryCreateImagingCommand(ImagingTask task, out ServiceResponseCode code)
    {
        string taskLoggerPrepend = $"{task.GetType().Name} {task.PlateInfo.Barcode},";
        _logger.LogInfo($"{taskLoggerPrepend} task='{task}'");

        if (_modules.ImagerModule.Excluded)
        {
            code = ServiceResponseCode.ModuleIsExcluded;
            return null;
        }

        PlatePosition? fromPlatePosition = IsCommonPTIRPrereqSatisfied(task.PlateInfo.Barcode, out code, out _);
        // The imager's fault takes priority over the shared check's code.
        code = _modules.ImagerModule.IsFaulted ? _modules.ImagerModule.ErrorCode : code;

        // Only reached with a Success code. The first faulted drawer's error is reported, but this
        // does not by itself stop the command from being built.
        if (code == ServiceResponseCode.Success)
        {
            IDrawerModule? faultyModule = Array.Find(_modules.DrawerModules, x => x.IsFaulted);
            if (faultyModule != null)
            {
                code = faultyModule.ErrorCode;
            }
        }

        if (fromPlatePosition?.Module.IsFaulted == false)
        {
            bool allDrawersRetracted = _modules.DrawerModules.All(x => x.CurrentState == DrawerModuleState.IdleRetracted);
            bool drawerNotBooked = _modules.DrawerModules.All(x => x.Booked is false);
            bool imagerIdle = _modules.ImagerModule.CurrentState == ModuleState.Idle;
            bool imagerNotBooked = _modules.ImagerModule.Booked is false;
            // This flag is part of the gate but is not shown in the log line below.
            bool operatorOkay = _operator.InvalidPlatePosition is null;

            _logger.LogInfo($"{taskLoggerPrepend} code={code} allDrawerRetracted={allDrawersRetracted} allDrawerNotBooked={drawerNotBooked} " +
                            $"imagerIdle={imagerIdle} imagerNotBooked={imagerNotBooked}");
            if (allDrawersRetracted && drawerNotBooked && imagerIdle && imagerNotBooked && operatorOkay)
            {
                return new ImagingCommand(
                    _modules.ImagerModule,
                    _modules.HandModule,
                    task,
                    fromPlatePosition,
                    _operator,
                    _resultDirectory,
                    _modules.ThermoCyclerModules,
                    _modules.BarcodeScannerModule,
                    _cacheService,
                    _logger,
                    _fileSystemUtility,
                    _pngFileService,
                    _capturedFrameSaver,
                    _imagingChannelsProvider,
                    _messageBus,
                    _autoFocusService,
                    _imagingHandPositionService,
                    _barcodesTracker);
            }
        }

        _logger.LogInfo($"{taskLoggerPrepend} check FAILED! commonPrereq={fromPlatePosition != null}, code={code}");
        return null;
    }

    /// <summary>
    /// Shared origin and hand check. A null return can come with a Success code (plate not located,
    /// origin booked, drawer busy, not ready, hand busy). A non-null return can come with the
    /// origin module's error code, which is why callers also test Module.IsFaulted.
    /// </summary>
    private PlatePosition? IsCommonPTIRPrereqSatisfied(string barcode, out ServiceResponseCode code, out INormalProtocolCommand? command)
    {
        PlatePosition? fromPlatePosition = GetCurrentPlatePosition(barcode, out command);
        // Success is the starting value. Later steps overwrite it only for sensor errors,
        // exclusion, slot status or an origin fault.
        code = ServiceResponseCode.Success;

        if (fromPlatePosition is null)
        {
            _logger.LogWarn($"Plate position is not found (barcode: {barcode}). Wait for scan result.");
            return null;
        }

        _logger.LogDebug($"Plate is at {fromPlatePosition} (barcode: {barcode})");

        // Read before the hand validation and reused in the final hand condition.
        bool? handPlatePresenceSensorValue = _modules.HandModule.HasPlate(out ServiceResponseCode hasPlateErrorCode);
        if (hasPlateErrorCode != ServiceResponseCode.Success)
        {
            code = hasPlateErrorCode;
            _logger.LogWarn("Error occurred while reading hand plate sensor value.");
            return null;
        }

        // Relies on the sensor giving a value whenever its error code is Success. Value on a null
        // bool? throws InvalidOperationException.
        ValidatePlateInHand(handPlatePresenceSensorValue.Value);

        PlatePositionAtDrawer? platePosInDrawer = _barcodesTracker.SearchBarcodeInDrawer(barcode);
        if (platePosInDrawer is null)
        {
            _logger.LogWarn($"Plate position in drawer could not be found (barcode: {barcode}). Wait for scan result.");
            return null;
        }

        // The hand is exempt from exclusion here and at the slot check, so a plate it holds can
        // still be planned.
        if (fromPlatePosition.Module.Excluded && fromPlatePosition.Module is not IHandModule)
        {
            code = ServiceResponseCode.ModuleIsExcluded;
            _logger.LogWarn($"Plate is in excluded module (barcode: {barcode}). Module={fromPlatePosition.Module.Name}");
            return null;
        }

        // The slot comes from the tracked drawer position, not from where the plate is right now.
        // Its status becomes the code.
        IDrawerSlot drawerSlot = _modules.DrawerModules[platePosInDrawer.Module.ID].Slots[platePosInDrawer.DrawerSlot];
        code = drawerSlot.Status;
        if (drawerSlot.Excluded && fromPlatePosition.Module is not IHandModule)
        {
            code = ServiceResponseCode.ModuleIsExcluded;
            _logger.LogWarn("Plate slot is excluded.");
            return null;
        }

        // Any non-Success slot status blocks planning, even when the plate is currently outside
        // the drawer.
        if (code != ServiceResponseCode.Success)
        {
            _logger.LogWarn($"Plate slot in drawer is faulty (barcode: {barcode}). {platePosInDrawer}.");
            return null;
        }

        if (fromPlatePosition.Module.Booked)
        {
            _logger.LogInfo("Origin module is booked.");
            return null;
        }

        // The check does not stop here: the fault code is recorded and the remaining checks
        // continue.
        if (fromPlatePosition.Module.IsFaulted)
        {
            code = fromPlatePosition.Module.ErrorCode;
        }

        if (fromPlatePosition is PlatePositionAtDrawer)
        {
            IDrawerModule drawerModule = _modules.DrawerModules[fromPlatePosition.Module.ID];
            // A plate in a drawer needs that drawer retracted and unbooked, and not named as the
            // operator's invalid plate position. A null drawer also fails the pattern.
            if ((drawerModule is { CurrentState: DrawerModuleState.IdleRetracted, Booked: false } is false) ||
                fromPlatePosition.Module.Name == _operator.InvalidPlatePosition?.ModuleName)
            {
                _logger.LogInfo($"Drawer condition is not satisfied (barcode: {barcode}).");
                return null;
            }
        }

        bool isReadyToPickup = IsReadyToPickup(fromPlatePosition.Module);
        if (!isReadyToPickup)
        {
            _logger.LogInfo("Module is not ready for plate to be picked up.");
            return null;
        }

        // The hand must be free. Beyond that, a plate on the hand or imager passes, while any
        // other origin also needs the hand sensor to read empty.
        if (_modules.HandModule.Free && (fromPlatePosition.Module is HandModule or ImagerModule || handPlatePresenceSensorValue is false))
        {
            return fromPlatePosition;
        }

        _logger.LogInfo($"Hand condition is not satisfied (barcode: {barcode})");

        return null;
    }

    /// <summary>
    /// Modules without a clamper are always ready. Clamped modules must report that they are ready
    /// to unclamp.
    /// </summary>
    private static bool IsReadyToPickup(IModule module)
    {
        return module is not IModuleWithClamper moduleWithClamper || moduleWithClamper.IsReadyToUnclamp();
    }

    /// <summary>
    /// Compares the hand sensor with tracked work. A command on either the hand or the imager means
    /// a plate is expected in the hand. A mismatch sets a temporary error instead of blocking here.
    /// </summary>
    private void ValidatePlateInHand(bool hasPlate)
    {
        // Only an unbooked, unfaulted hand is compared. This also avoids stacking a second error
        // on a faulted hand.
        if (_modules.HandModule.Booked || _modules.HandModule.IsFaulted)
            return;

        INormalProtocolCommand? handCommand = _commandsContainer.GetCommand(_modules.HandModule);
        INormalProtocolCommand? imagerCommand = _commandsContainer.GetCommand(_modules.ImagerModule);
        // A detected plate with no tracked command gives still-detected. A missing plate with a
        // tracked command gives not-detected and logs that command's barcode.
        if (hasPlate && handCommand == null && imagerCommand == null)
        {
            _modules.HandModule.SetTemporaryError(ServiceResponseCode.HandPlateStillDetectedNormal);
            _logger.LogError(_modules.HandModule.Name + " has plate but system track that there should be no plate.");
        }
        else if (!hasPlate && (handCommand != null || imagerCommand != null))
        {
            _modules.HandModule.SetTemporaryError(ServiceResponseCode.HandPlateNotDetectedNormal);
            string barcode = handCommand != null
                ? handCommand.ProtocolTask.PlateInfo.Barcode
                : imagerCommand!.ProtocolTask.PlateInfo.Barcode;
            _logger.LogError(_modules.HandModule.Name + " doesn't have plate but system track that there should be plate. (" + barcode + ")");
        }
    }

    /// <summary>
    /// Same comparison for a primer roller or thermocycler, using the command tracked on that
    /// module. Booked or faulted modules are skipped.
    /// </summary>
    private void ValidatePlateInModule(bool hasPlate, IModule module)
    {
        if (module.Booked || module.IsFaulted)
            return;

        INormalProtocolCommand? command = _commandsContainer.GetCommand(module);
        if (hasPlate && command == null)
        {
            module.SetTemporaryError(GetStillDetectedErrorCode(module));
            _logger.LogError(module.Name + " has plate but system track that there should be no plate inside.");
        }
        else if (!hasPlate && command != null)
        {
            module.SetTemporaryError(GetNotDetectedErrorCode(module));
            _logger.LogError(module.Name + " doesn't have plate but system track that there should be plate inside (" + command.ProtocolTask.PlateInfo.Barcode + ").");
        }
    }
}
