/*
 * Schedules and runs plate-handling work on the instrument's hand, drawers and processing modules.
 * Tasks from AppendTasks, and scan and return tasks the class creates itself, wait in a
 * TasksContainer. A background thread started by StartWorker wakes on an AutoResetEvent, takes the
 * modules lock and, for each queue, starts the first task that CommandEvaluator can turn into a
 * command. Commands report back through NotifyTaskStateChange, which updates the queues, raises
 * TaskStateChanged and wakes the worker when a task completes. Hand-moving and plate-detection
 * errors go through subsequent-error handling, which clears and homes the hand, excludes and
 * clamps modules or drawer slots, and raises events for follow-up work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Flash.Common;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Talbetra.Flash.Common.Logger;
using Flash.Common.ServiceResponse;
using Flash.DataModel.EventArguments;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.DataModel.Tasks;
using Flash.Features.Business.Maintenance.ErrorClearing.Abstractions;
using Flash.Features.Business.PlateProcessing.Abstractions;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Generic.HomeModuleCommand;
using Flash.Features.Business.PlateProcessing.Operator.Commands;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.MovePlateCommand;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ScanBarcodeCommand;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Generic.ClamperCommand;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ImagingCommand;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Other.DrawerCommand;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using Flash.Features.Business.PlateProcessing.Operator.Operator.State;
using Flash.Features.Business.PlateProcessing.Operator.Operator.Validation;
using Flash.Features.LowLevel.AuditTrail.Abstractions;
using Flash.Features.LowLevel.AutoFocus.Abstractions;
using Flash.Features.LowLevel.ImagingPosition.Abstractions;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Infrastructure.Messaging.Abstractions.Deprecated;
using Flash.Module.BarcodeScanner.Abstractions;
using Flash.Module.Drawer;
using Flash.Module.Drawer.Interfaces;
using Flash.Module.Hand;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.PlateStore.Abstractions;
using Flash.Utils.FileSystem;
using Talbetra.Flash.Driver.Sensor;
using Redbus.Events;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ImagingCommand.ImageManager;
using Flash.Utils.Misc;

namespace Flash.Features.Business.PlateProcessing.Operator.Operator
{
    /// <summary>
    /// A single instance plays several roles: it is the operator that takes tasks, the notifier
    /// that commands call back into (CommandEvaluator and ScanBarcodeCommand receive this
    /// instance), and the initializer that queues the first drawer scans. Most mutations of queues
    /// and module state happen while holding _hardwareInfo.ModulesLock, which the worker thread
    /// also holds for a whole iteration.
    /// </summary>
    public class NormalOperator : INormalOperator, ICommandNotifier, ITriggerNotifier, INormalOperatorInitializer
    {   
        private readonly ICSWLogger _logger;
        private readonly ICacheService _cacheService;
        private readonly IMessageBus _messageBus;
        private readonly IErrorClearingService _errorClearingService;
        /// <summary>
        /// Maps plate barcodes to their current protocol command. It answers "which command holds
        /// this plate or module", and an entry is removed when a normal or emergency-restore return
        /// task finishes or fails.
        /// </summary>
        private readonly ICommandsContainer _commandsContainer;  
        private readonly IBarcodesTracker _barcodesTracker;
        /// <summary>
        /// Built in the constructor with this operator as its notifier. It turns tasks into
        /// commands and resolves a plate's current position together with the command that owns it.
        /// </summary>
        private readonly CommandEvaluator _commandEvaluator;

        /// <summary>
        /// Stays null until StartWorker runs. A second StartWorker call throws, so at most one
        /// worker loop runs per instance.
        /// </summary>
        private Thread _operatorWorkerThread;

        private readonly IHardwareInfo _hardwareInfo;
        private readonly IDrawerModule[] _drawerModules;
        private readonly IHandModule _handModule;
        private readonly IBarcodeScannerModule _barcodeScannerModule;

        /// <summary>
        /// Holds the task of the most recent clamping command started by ClampModule.
        /// SetErrorOnExcludedModule waits for it if it is still waiting or running before it
        /// assigns new faults, so the two never overlap.
        /// </summary>
        private Task _safePositionTask;

        public event EventHandler<EjectRetractResponseWithSlot> InvalidDrawerPlatePresence;
        public event EventHandler<TaskStateChangedEventArgs> TaskStateChanged;
        public event EventHandler<SubsequentErrorEventArgs> SubsequentTaskHandlingNeeded;
        public event EventHandler<SubsequentErrorEventArgs> SubsequentEventHandlingStarted;
        public event EventHandler<SubsequentErrorEventArgs> SubsequentEventHandlingFinished;
        public event EventHandler<SubsequentErrorEventArgs> PostponePlateNeeded;
        /// <summary>
        /// Raised at the end of every worker iteration and after a plate is postponed. It is raised
        /// with Invoke rather than ?.Invoke, so a handler must be attached before the worker
        /// starts.
        /// </summary>
        public event EventHandler PostponedPlatesCheckNeeded;

        /// <summary>
        /// Holds separate lists for scan, return, prime-and-roll, thermocycler and imaging tasks.
        /// These lists are read and changed under ModulesLock by both the worker and the
        /// notification paths.
        /// </summary>
        private readonly TasksContainer _tasksContainer = new ();

        /// <summary>
        /// Each Set releases a single WaitOne in WorkerLoop. Several Sets made before the worker
        /// waits again merge into one iteration, so every iteration scans all queues rather than
        /// handling one signal per task.
        /// </summary>
        private readonly AutoResetEvent _areNextIteration = new (false);

        public NormalOperator(IHardwareInfo hardwareInfo,
                              ITcCompatibilityChecker tcCompatibilityChecker,
                              IBarcodesTracker barcodesTracker,
                              ICommandsContainer commandsContainer,
                              IAuditTrailService auditTrailService,
                              ICSWLogger logger,
                              ICacheService cacheService,
                              IFileSystemUtility fileSystemUtility,
                              IPngMetadataHelper pngFileService,
                              ICapturedFrameSaver capturedFrameSaver,
                              IMessageBus messageBus,
                              ICameraAutoFocusService autoFocusService,
                              IImagingHandPositionService imagingHandPositionService,
                              IImagingChannelsProvider imagingChannelsProvider,
                              IErrorClearingService errorClearingService)
        {
            logger.LogInfo("Creating new instance of the NormalOperator.");

            _logger = logger;
            _cacheService = cacheService;
            _messageBus = messageBus;
            _errorClearingService = errorClearingService;

            _hardwareInfo = hardwareInfo;
            // Drawer modules are looked up by drawer ID throughout (for example
            // _drawerModules[task.DrawerID]), so a drawer's ID has to equal its index in this
            // array.
            _drawerModules = _hardwareInfo.DrawerModules;
            _handModule = _hardwareInfo.HandModule;
            _barcodeScannerModule = _hardwareInfo.BarcodeScannerModule;

            _barcodesTracker = barcodesTracker;
            _commandsContainer = commandsContainer;

            // Passes this instance as the notifier so the commands the evaluator builds can report
            // state changes back to NotifyTaskStateChange.
            _commandEvaluator = new CommandEvaluator(_hardwareInfo, _commandsContainer, barcodesTracker, tcCompatibilityChecker, this, "Storage", _logger, cacheService, fileSystemUtility, pngFileService, capturedFrameSaver, auditTrailService, messageBus, autoFocusService, imagingHandPositionService, imagingChannelsProvider);
        }

        /// <summary>
        /// Set after each completed barcode scan. It is null when every scanned slot was valid, and
        /// otherwise lists the occupied slots of that drawer.
        /// </summary>
        public EjectRetractResponseWithSlot InvalidPlatePosition { get; private set; }

        /// <summary>
        /// Drops the plate's queued tasks and asks the container to abort its command while holding
        /// the lock. The wait for that abort and any imaging interruption then run on a pool
        /// thread, so the caller returns at once.
        /// </summary>
        public void AbortPlateAsync(string barcode)
        {
            Task<INormalProtocolCommand> abortingTask;

            using (_hardwareInfo.ModulesLock.Lock())
            {
                ClearTaskFromQueue(barcode);

                abortingTask = _commandsContainer.AbortCommandAsync(barcode);
            }

            // Waits for the abort to finish. If the plate is not in an imager, it interrupts any
            // imaging command that is running and tries to free the module that command's plate
            // occupies.
            Task.Run(() =>
            {
                abortingTask.Wait();
                Task<ImagingCommand> imagingCommandAbortingTask = null;

                using (_hardwareInfo.ModulesLock.Lock())
                {
                    PlatePosition position = GetCurrentPlatePosition(barcode);
                    // An unknown position (null) also passes this test, because null differs from
                    // IMAGER, so imaging is interrupted in that case too.
                    if (position?.Module.ModuleType != ModuleType.IMAGER)
                    {
                        imagingCommandAbortingTask = _commandsContainer.InterruptAnyOngoingImagingCommand();
                    }
                }
                
                // Result is read outside the lock, so blocking on the interruption does not hold
                // ModulesLock. The lock is taken again only to free the module.
                ImagingCommand imagingCommand = imagingCommandAbortingTask?.Result;
                if (imagingCommand != null)
                {
                    using (_hardwareInfo.ModulesLock.Lock())
                    {
                        TryExecuteReturnPlateToFreeModule(imagingCommand.CurrentPlatePosition.Module);
                    }
                }
            });
        }

        /// <summary>
        /// Enqueues every task while holding the lock, then wakes the worker after the lock is
        /// released, so the worker sees the whole batch in one iteration.
        /// </summary>
        public void AppendTasks(IEnumerable<TaskWithPlateBase> tasks)
        {
            _logger.LogDebug("AppendTasks");
            using (_hardwareInfo.ModulesLock.Lock())
            {
                _logger.LogDebug("AppendTasks,entering lock");

                foreach (TaskWithPlateBase task in tasks)
                {   
                    _tasksContainer.EnqueueTaskWithPlate(task);

                    _logger.LogInfo($"Added {task.GetType().Name} as planned by TaskSequencer. {_tasksContainer}");
                }
            } 

            _logger.LogDebug("AppendTasks,exiting lock");
            _areNextIteration.Set();
        }

        public string GetPlateBarcode(int drawerId, int drawerSlot)
        {
            return _barcodesTracker.GetPlateBarcodeAt(drawerId, drawerSlot);
        }

        /// <summary>
        /// Type-specific bookkeeping runs under the lock. Subsequent-error handling runs outside
        /// it, because HandleSubsequentError blocks on homing and takes the lock only for short
        /// steps.
        /// </summary>
        public void NotifyTaskStateChange(TaskBase task)
        {
            _logger.LogDebug($"{task}");
            using (_hardwareInfo.ModulesLock.Lock())
            {
                _logger.LogDebug($"Entering lock,{task}");
                switch (task)
                {
                    
                    case DrawerTask drawerTask:
                        NotifyDrawerTaskStateChange(drawerTask);
                        break;
                    case ScanBarcodeTask scanBarcodeTask:
                        NotifyScanBarcodeTaskStateChange(scanBarcodeTask);
                        break;
                    // Imaging tasks are tracked here once they are InProgress, which lets an abort
                    // or a retract-before-imaging error find and cancel them.
                    case ImagingTask { State: TaskState.InProgress } imagingTask:
                        _tasksContainer.ImagingTasks.Add(imagingTask);
                        break;
                    // A completed move, other than an optimization move, frees the plate's command
                    // entry. Optimization moves keep the entry because the plate still has
                    // protocol work to do.
                    case MovePlateTask { Type: not ReturnTaskType.Optimization, State: TaskState.Completed } movePlateTask:
                        _commandsContainer.RemoveCommand(movePlateTask.PlateInfo.Barcode);
                        break;
                }
            }
            _logger.LogDebug($"Exiting lock,{task}");
            // For example, a MovePlateTask whose ErrorCode is a hand-moving issue and whose state
            // is not yet SubsequentError takes this branch. The events fire in the order Started,
            // the handling itself, TaskStateChanged, then Finished.
            if (IsSubsequentErrorOccured(task))
            {
                SubsequentEventHandlingStarted?.Invoke(this, new SubsequentErrorEventArgs(task as TaskWithPlateBase));

                HandleSubsequentError(task as TaskWithPlateBase);
                TaskStateChanged?.Invoke(this, new TaskStateChangedEventArgs(task));
                SubsequentEventHandlingFinished?.Invoke(this, new SubsequentErrorEventArgs(task as TaskWithPlateBase));
            }
            else
            {
                TaskStateChanged?.Invoke(this, new TaskStateChangedEventArgs(task));

                // The worker is woken only when a task completes, because only then can a module
                // or the hand have become free.
                if (task.State.IsCompleted())
                {
                    _areNextIteration.Set();
                }
            }
        }

        public void TriggerProcessNextTask()
        {
            _areNextIteration.Set();
        }

        /// <summary>
        /// Queues one scan per drawer. A drawer whose slots all report no plate gets every slot
        /// scanned and is flagged as an initial drawer check; other drawers are scanned using the
        /// sensor presence that GetPlatesPresence reads.
        /// </summary>
        public void QueueScanAllBarcodesOnInitialization()
        {
            foreach (IDrawerModule drawerModule in _hardwareInfo.DrawerModules)
            {
                int drawerId = drawerModule.ID;
                
                if (drawerModule.Slots.All(x=>x.IsPlatePresentInSlot == false))
                {
                    // The counter is overwritten for each drawer, so the last drawer in the loop
                    // decides its value. With two drawers, setting it to 2 makes it equal to
                    // _drawerModules.Length, and NotifyScanBarcodeTaskStateChange then skips
                    // InitializeDrawerSlotsStatus.
                    _numberOfInitializedDrawers = 0;
                    QueueScanBarcode(drawerId, drawerModule.Slots.Select(x=>true).ToArray(), true);    
                }
                else
                {
                    _numberOfInitializedDrawers = 2;
                    QueueScanBarcode(drawerId, GetPlatesPresence(drawerId));
                }
            }
        }

        public void StartWorker()
        {
            if (_operatorWorkerThread != null)
                throw new InvalidOperationException("Operator already started.");

            _operatorWorkerThread = ThreadHelper.CreateBgThread(WorkerLoop, "Operator");
            _operatorWorkerThread.Start();
           
            // The first Set makes the worker run one iteration at once, so tasks queued before the
            // start are processed.
            _areNextIteration.Set();
        }

        /// <summary>
        /// Clears all exclusions and waits for any clamping command still in flight. It then
        /// assigns faults and error codes from the plate's position: predefined hand-moving errors
        /// go to HandleHandMovingIssue, and other errors are matched against where the plate is and
        /// where its command was taking it.
        /// </summary>
        public void SetErrorOnExcludedModule(TaskWithPlateBase task)
        {   
            _hardwareInfo.ClearExclusions();

            if (_safePositionTask?.Status is TaskStatus.WaitingToRun or TaskStatus.Running)
            {
                _safePositionTask.Wait();
                _safePositionTask = null;
            }

            PlatePosition pos = _commandEvaluator.GetCurrentPlatePosition(task.PlateInfo.Barcode, out INormalProtocolCommand protocolCommand);
            _logger.LogInfo($"[SUBSEQUENT]. Setting error on Modules. Plate={task.PlateInfo.Barcode}, Task={task.Name} \n {LogPosition(pos, protocolCommand)}");

            // Handling predefined hand moving errors issues.
            if (task.ErrorCode.IsHandMovingIssue())
            {
                HandleHandMovingIssue(task, pos);
            }
            // When error is unpredictable, we can imagine plate position and error. This is less accurate then the case above.
            else
            {
                // The cases are tested in order and the first match wins: plate in a drawer; plate
                // in the hand going to a drawer; plate in the hand going to a clamper module;
                // plate in a clamper module. If nothing matches (for example a null position), no
                // fault is set, but the state below still becomes SubsequentError.
                switch (pos, protocolCommand)
                {
                    case ({ Module: IDrawerModule }, _):
                        _handModule.SetFault(_handModule.NotDetectedError);
                        PlatePositionAtDrawer initial = task.PlateInfo.InitialPositionAtDrawer;
                        IDrawerModule drawerModule = (IDrawerModule)initial.Module;
                        // The fault goes on the plate's initial drawer slot from PlateInfo, not on
                        // whatever slot the current position names.
                        drawerModule.Slots[initial.DrawerSlot].SetStatus(drawerModule.StillDetectedError);
                        task.ErrorCode = drawerModule.StillDetectedError;
                        _logger.LogError("[SUBSEQUENT] Setting Error (1): Plate in drawer. Cannot retrieve plate from drawer.");
                        break;       
                    case ({ Module: IHandModule }, { TargetModule: IDrawerModule }):
                        _handModule.SetFault( _handModule.StillDetectedError);
                        PlatePositionAtDrawer drawer = task.PlateInfo.InitialPositionAtDrawer;
                        IDrawerModule destDrawerModule = (IDrawerModule)drawer.Module;
                        // The hand is marked as still holding the plate, and the slot the plate
                        // should return to is marked as not detected.
                        destDrawerModule.Slots[drawer.DrawerSlot].SetStatus(destDrawerModule.NotDetectedError);
                        task.ErrorCode = destDrawerModule.NotDetectedError;
                        _logger.LogError("[SUBSEQUENT] Setting Error (2): Plate in hand. Cannot return to drawer.");
                        break;         
                    case ({ Module: IHandModule },  { TargetModule: IModuleWithClamper }):
                        _handModule.SetFault(_handModule.StillDetectedError);
                        protocolCommand.TargetModule.SetFault(protocolCommand.TargetModule.NotDetectedError);
                        task.ErrorCode = protocolCommand.TargetModule.NotDetectedError;
                        _logger.LogError("[SUBSEQUENT] Setting Error (3): Plate in hand. Cannot store to module.");
                        break;
                    case ({ Module: IModuleWithClamper },  _):
                        _handModule.SetFault(_handModule.NotDetectedError);
                        pos.Module.SetFault(pos.Module.StillDetectedError);
                        task.ErrorCode = pos.Module.StillDetectedError;
                        _logger.LogError("[SUBSEQUENT] Setting Error (4) Plate in module. Cannot retrieve plate from module.");
                        break;
                }
                
                // Change state after (mandatory)
                task.State = TaskState.SubsequentError;
                    
                // Plate store tracking
                UpdateCommandsContainer(task);
            }
            
        }
    
        /// <summary>
        /// Clears every exclusion on the hardware, not only those for this task's plate.
        /// </summary>
        public void RestoreExcludedModule(TaskWithPlateBase task)
        {
            _hardwareInfo.ClearExclusions();
        }

        /// <summary>
        /// Handles a plate-related error in steps. First it checks for a forced-out drawer, then
        /// resets the hand's temporary error, clears and homes a faulted hand, and accepts a plate
        /// that was stored before the error. Finally it excludes and clamps the affected module
        /// and, depending on whether the hand holds the plate, raises follow-up handling or return
        /// work.
        /// </summary>
        private void HandleSubsequentError(TaskWithPlateBase taskWithPlate)
        {
            if (taskWithPlate == null) return;

            SubsequentErrorEventArgs subsequentError = new (taskWithPlate);

            // When the drawer was forced out, that method already raised all the events, so
            // nothing more is done here.
            if (VerifyDrawerMakeInCompletedMove(taskWithPlate))
            {
                return;    
            }

            _logger.LogWarn($"[SUBSEQUENT] Command returned subsequent error for plate {taskWithPlate.PlateInfo.Barcode} : Task={taskWithPlate.Name} : ErrorCode={taskWithPlate.ErrorCode} TransportState={taskWithPlate.PlateTransportState}.");
            
            // Reset temporary lock (if we are here, model must started to excluding from this module)
            if (_handModule.TemporaryError != 0)
            {
                _handModule.SetTemporaryError(0);
                _handModule.SetExcluded(false);
            }
            
            // Clear hand error and homing it to prevent any accident
            if (_handModule.IsFaulted)
            {
                // ClearErrorAndHomeModule blocks until the clear-and-home command finishes, so the
                // hand state read below reflects the homed hand.
                _logger.LogWarn($"[SUBSEQUENT] Hand module is faulty. Err={_handModule.ErrorCode}. Clearing hand error and home..");
                ClearErrorAndHomeModule(taskWithPlate.PlateInfo.Barcode, _handModule);
            }

            bool isPlateInHand = _handModule.HasPlate();
            // Example: a WrongContentOfSealedPlate error, with the hand empty and the transport
            // state PlateInTargetModule, means the store finished. The plate's position and task
            // are then corrected rather than treated as lost.
            if (taskWithPlate.ErrorCode == ServiceResponseCode.WrongContentOfSealedPlate
                && !isPlateInHand 
                && taskWithPlate.PlateTransportState == PlateTransportState.PlateInTargetModule)
            {
                using (_hardwareInfo.ModulesLock.Lock())
                {
                    HandleCorrectlyStoredPlateWithHandMovingError(taskWithPlate);
                }
            }

            // Exclusion and clamping happen before follow-up work is raised, so the next tasks are
            // planned without the affected module or slot.
            ExcludeModule(taskWithPlate);

            if (isPlateInHand)
            {
                // The drawer slot's sensors are read again before the plate is recorded as being
                // in the hand, so the slot state is current when the return is planned.
                VerifyPlateOnDrawer(taskWithPlate);

                using (_hardwareInfo.ModulesLock.Lock())
                {
                    _commandsContainer.UpdateCurrentPosition(taskWithPlate.PlateInfo.Barcode, _handModule);
                }

                // Only applies when the hand holds the plate; if the hand is still faulted after
                // homing, no return is requested.
                ReturnPlateToDrawerIfNeeded(taskWithPlate);
            }
            else
            {
                // With no plate in the hand, the listener decides what to do with the plate where
                // it is.
                SubsequentTaskHandlingNeeded.Invoke(this, subsequentError);
            }

            _logger.LogWarn($"[SUBSEQUENT] Subsequent error for plate {taskWithPlate.PlateInfo.Barcode} & ({taskWithPlate.Name}) handled.");
            _areNextIteration.Set();
        }

        /// <summary>
        /// Counts the drawers whose slot status has been initialized from scan results. Scan
        /// handling keeps calling InitializeDrawerSlotsStatus until this count equals the number of
        /// drawers.
        /// </summary>
        private int _numberOfInitializedDrawers;

        /// <summary>
        /// Command at target module can store plate successfully, but there are some issues after plate storing.
        /// </summary>
        private void HandleCorrectlyStoredPlateWithHandMovingError(TaskWithPlateBase taskWithPlate)
        {
            // Only the command is used here; the returned position is ignored.
            _commandEvaluator.GetCurrentPlatePosition(taskWithPlate.PlateInfo.Barcode, out INormalProtocolCommand command);

            switch (command)
            {
                case { TargetModule: IModuleWithPlate module }:
                {
                    if (module.HasPlate())
                    {
                        _logger.LogWarn($"[SUBSEQUENT] Plate {taskWithPlate.PlateInfo.Barcode} has been stored correctly to the module, but {taskWithPlate.ErrorCode} occurred after plate storing. Updating position and resetting task.");

                        taskWithPlate.ResetTask(TaskState.Submitted);
                        _commandsContainer.UpdateCurrentPosition(taskWithPlate.PlateInfo.Barcode, module as IModule);
                        _barcodesTracker.ReportPlatePosition(command.TargetModule.Name, taskWithPlate.PlateInfo);
                    }
                    break;
                }
                case { TargetModule: IDrawerModule module }:
                {
                    // The initial slot from PlateInfo is the one checked, because that is where a
                    // return to the drawer puts the plate.
                    PlatePositionAtDrawer initial = command.ProtocolTask.PlateInfo.InitialPositionAtDrawer;
                    
                    VerifyPlateOnDrawer(command.ProtocolTask);
                    if (module.IsPlateInSlot(initial.DrawerSlot))
                    {
                        _logger.LogWarn($"[SUBSEQUENT] Plate {taskWithPlate.PlateInfo.Barcode} has been stored correctly to the drawer, but {taskWithPlate.ErrorCode} occurred after plate storing. Updating position and resetting task.");

                        taskWithPlate.ResetTask(TaskState.Completed);
                        _commandsContainer.UpdateCurrentPosition(taskWithPlate.PlateInfo.Barcode, module);
                        _barcodesTracker.SetPlateBarcodeAt(initial.Module.ID, initial.DrawerSlot, taskWithPlate.PlateInfo.Barcode);
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Reads the sensors of the plate's initial slot again, but only when that drawer is idle
        /// and retracted. On a generic sensor error the barcode scanner decides whether a plate is
        /// there; any other SensorException passes to the caller.
        /// </summary>
        private static void VerifyPlateOnDrawer(TaskWithPlateBase taskWithPlate)
        {
            PlatePositionAtDrawer initial = taskWithPlate.PlateInfo.InitialPositionAtDrawer;
            IDrawerModule drawerModule = initial.Module as IDrawerModule;
            IDrawerSlot drawerSlot = drawerModule?.Slots[initial.DrawerSlot];

            if (drawerModule is { CurrentState: DrawerModuleState.IdleRetracted } && drawerSlot != null)
            {
                try
                {
                    drawerSlot.ReadCurrentToFSensorValue();
                    drawerSlot.PerformPlateInSlotCheck();
                }
                catch (SensorException e) when (e.ErrorType == SensorError.GenericError)
                {
                    // If there is no plate on the drawer but we'd like to double-check, scan barcode twice.
                    drawerSlot.IsPlatePresentInSlot = drawerModule.ForcePlateSlotRecognitionWithBarcodeScanner(drawerSlot.SlotIndex, $"Verifying plate on drawer {nameof(SensorError.GenericError)}.");
                }
            }
        }

        /// <summary>
        /// True only for plate tasks whose error is a hand-moving or plate-detection issue and that
        /// have not yet been marked SubsequentError. The last check keeps a task from being handled
        /// twice when its SubsequentError state is reported again.
        /// </summary>
        private static bool IsSubsequentErrorOccured(TaskBase task)
        {
            return
                task is TaskWithPlateBase && 
                (task.ErrorCode.IsHandMovingIssue() || task.ErrorCode.IsPlateDetectionIssue()) &&
                task.State != TaskState.SubsequentError;
        }

        /// <summary>
        /// Returns true, after raising the events and setting faults, when the error is
        /// DrawerForcedOut or WrongContentOfSealedPlate, the plate is in a drawer position, and
        /// that drawer reports it is forced out. In every other case it changes nothing and returns
        /// false.
        /// </summary>
        private bool VerifyDrawerMakeInCompletedMove(TaskWithPlateBase taskWithPlate)
        {
            IDrawerModule drawerModule;

            PlatePosition pos = _commandEvaluator.GetCurrentPlatePosition(taskWithPlate.PlateInfo.Barcode, out INormalProtocolCommand protocolCommand);

            if (taskWithPlate.ErrorCode is ServiceResponseCode.DrawerForcedOut
                or ServiceResponseCode.WrongContentOfSealedPlate 
                && pos is PlatePositionAtDrawer 
                && ((drawerModule = pos.Module as IDrawerModule) is not null
                    && drawerModule.IsDrawerForcedOut()))
            {
                _logger.LogWarn($"[SUBSEQUENT] Drawer is partially ejected. Cannot continue process. Task={taskWithPlate}");

                // The task error is set to WrongContentOfSealedPlate, the drawer is faulted as
                // partially ejected, and ForceError is called on the execution-count manager of a
                // task that cannot proceed while the drawer stays open.
                taskWithPlate.ErrorCode = ServiceResponseCode.WrongContentOfSealedPlate;
                drawerModule.SetFault(ServiceResponseCode.DrawerPartiallyEjected);
                _handModule.SetFault(ServiceResponseCode.WrongContentOfSealedPlate);
                taskWithPlate.ExecutionCountManager.ForceError();
                SubsequentTaskHandlingNeeded.Invoke(this, new SubsequentErrorEventArgs(taskWithPlate));
                TaskStateChanged?.Invoke(this, new TaskStateChangedEventArgs(taskWithPlate));

                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Normal and emergency-restore return tasks are raised again as they are. For other tasks,
        /// an emergency-restore return is raised first if the task has run at most twice, followed
        /// by the original task. For example, an execution count of 3 raises only the original
        /// task.
        /// </summary>
        private void ReturnPlateToDrawerIfNeeded(TaskWithPlateBase taskWithPlate)
        {
            if (_handModule.IsFaulted)
            {
                return;
            }
            
            switch (taskWithPlate)
            {
                // A task that was already a return move is not wrapped in another return.
                case MovePlateTask { Type: ReturnTaskType.Normal or ReturnTaskType.EmergencyRestore } movePlateTask:
                    SubsequentTaskHandlingNeeded.Invoke(this, new SubsequentErrorEventArgs(movePlateTask));
                    return;
            }
            
            if (taskWithPlate.ExecutionCountManager.ExecutionCount <= 2)
            {
                // The new return task carries the original error code, so listeners see why the
                // plate is being returned.
                MovePlateTask emergencyPlateTask = new (taskWithPlate.PlateInfo, ReturnTaskType.EmergencyRestore)
                {
                    ErrorCode = taskWithPlate.ErrorCode
                };
                SubsequentTaskHandlingNeeded.Invoke(this, new SubsequentErrorEventArgs(emergencyPlateTask));
            }
            
            SubsequentTaskHandlingNeeded.Invoke(this, new SubsequentErrorEventArgs(taskWithPlate));
        }

        /// <summary>
        /// Removes the plate's tasks from the three protocol queues only. Scan and return queues
        /// are left as they are.
        /// </summary>
        private void ClearTaskFromQueue(string barcode)
        {
            //Search in queue to cancel
            ClearTaskFromQueue(_tasksContainer.PrimeAndRollTasks, barcode);   
            ClearTaskFromQueue(_tasksContainer.ThermoCyclerTasks, barcode);
            ClearTaskFromQueue(_tasksContainer.ImagingTasks, barcode);
        }

        /// <summary>
        /// Removes only the first task in the list whose barcode matches. Only a task that was
        /// InProgress is marked Cancelled and reported; a task still waiting is dropped without an
        /// event.
        /// </summary>
        private void ClearTaskFromQueue<T>(List<T> queue, string barcode)
            where T : ProgressiveTaskBase
        {
            T task = queue.Find(e => e.PlateInfo.Barcode.Equals(barcode));

            if (task is null)
            {
                return;
            }

            queue.Remove(task);
            if (task.State == TaskState.InProgress)
            {
                task.State = TaskState.Cancelled;
                task.ErrorCode = ServiceResponseCode.TaskCancelledFromQueue;
                TaskStateChanged?.Invoke(this, new TaskStateChangedEventArgs(task));
            }
        }

        /// <summary>
        /// AbortPlateAsync calls this inside its own ModulesLock block, so this relies on the lock
        /// allowing nested entry by the same thread.
        /// </summary>
        private PlatePosition GetCurrentPlatePosition(string barcode)
        {
            using (_hardwareInfo.ModulesLock.Lock())
            {
                return _commandEvaluator.GetCurrentPlatePosition(barcode, out INormalProtocolCommand _);
            }
        }

        /// <summary>
        /// Runs under the lock from NotifyTaskStateChange. A retract that happened before imaging
        /// began fails the imaging task in progress, and every successfully completed retract
        /// queues a fresh scan of that drawer.
        /// </summary>
        private void NotifyDrawerTaskStateChange(DrawerTask task)
        {
            bool isDrawerRetractCompleteSuccessfully = task != null &&
                                                       task.Type == DrawerTaskType.Retract &&
                                                       task.State == TaskState.Completed;

            // ErrorCode released because of drawer got close before imaging command got picklist.
            if (task is { ErrorCode: ServiceResponseCode.RetractBeforeImagingBegin })
            {
                ImagingTask imagingTask = _tasksContainer.ImagingTasks.FirstOrDefault(x => x.State == TaskState.InProgress);
                
                if (imagingTask is not null)
                {
                    imagingTask.State = TaskState.Failed;
                    imagingTask.ErrorCode = ServiceResponseCode.TaskCancelledFromQueue;
                    
                    // This reports the failed imaging task through the full notification path,
                    // which takes ModulesLock again on the same thread.
                    NotifyTaskStateChange(imagingTask);
                    _tasksContainer.ImagingTasks.Remove(imagingTask); 
                }
            }
            
            if (!isDrawerRetractCompleteSuccessfully)
                return;

            // The scan uses the presence the sensors report after retraction, so plates the user
            // added or removed are picked up.
            QueueScanBarcode(task.DrawerID, GetPlatesPresence(task.DrawerID));
        }

        /// <summary>
        /// When a scan completes, it either records the barcodes it read or reports the slots whose
        /// presence conflicts with a booked plate. Either way the UI is told the scanning status.
        /// </summary>
        private void NotifyScanBarcodeTaskStateChange(ScanBarcodeTask task)
        {
            if (task.State == TaskState.Completed)
            {
                EjectRetractResponseWithSlot invalidPlatePosition = null;
                if (AllPlatePositionValid(task.DrawerID, task.PlatesPresence, task.Result, out var occupiedSlots))
                {
                    // Present slots are first reset to an empty barcode and absent ones may lose a
                    // stale entry, so the results below write onto a known baseline.
                    PresetBarcodeTrackerForNotEmptySlot(task.DrawerID, task.PlatesPresence);

                    foreach (ScanBarcodeResult barcodeScanResult in task.Result)
                    {
                        // Assign new barcode to the slot
                        if (barcodeScanResult.ErrorCode == ServiceResponseCode.Ok && !string.IsNullOrEmpty(barcodeScanResult.Barcode)) 
                        {
                            _drawerModules[task.DrawerID].Slots[barcodeScanResult.DrawerSlot].IsPlatePresentInSlot = true;
                            _barcodesTracker.SetPlateBarcodeAt(task.DrawerID, barcodeScanResult.DrawerSlot, barcodeScanResult.Barcode);
                        }
                        // Handle unknown plate barcode
                        else if (barcodeScanResult.ErrorCode == ServiceResponseCode.PlateUnknown || barcodeScanResult.TopSealExist is false)
                        {
                            _drawerModules[task.DrawerID].Slots[barcodeScanResult.DrawerSlot].IsPlatePresentInSlot = true;
                            _barcodesTracker.SetPlateBarcodeAt(task.DrawerID, barcodeScanResult.DrawerSlot, string.Empty);
                        }
                    }

                    if (_numberOfInitializedDrawers != _drawerModules.Length)
                    {
                        InitializeDrawerSlotsStatus(task);
                    }
                }
                else
                {
                    // When any slot is occupied, no barcodes are recorded and the drawer's
                    // occupied slots are reported with OccupiedSlot.
                    invalidPlatePosition = new EjectRetractResponseWithSlot(occupiedSlots, _drawerModules[task.DrawerID].Name, task.DrawerID, ServiceResponseCode.OccupiedSlot);
                }

                InvalidPlatePosition = invalidPlatePosition;
                if (invalidPlatePosition is not null)
                {
                    // The same value is published on the message bus and raised as an event; the
                    // event is raised with null when all slots were valid.
                    RedbusMessageBus.Instance.EventBus.Publish(new PayloadEvent<EjectRetractCompletedResponse>(invalidPlatePosition));
                }
                InvalidDrawerPlatePresence?.Invoke(this, invalidPlatePosition);
            }

            UpdateUiWithBarcodeScanningStatusAsync(task);
        }

        /// <summary>
        /// A slot counts as invalid when its sensor shows a plate and the barcode tracked for that
        /// slot has a PCR command. The scan result for the slot is only logged. platesPresence must
        /// have at least SlotCount entries.
        /// </summary>
        private bool AllPlatePositionValid(int drawerID, bool[] platesPresence, IList<ScanBarcodeResult> scanResult, out List<int> occupiedSlots)
        {
            occupiedSlots = new List<int>();
            int drawerSlotCount = _drawerModules[drawerID].SlotCount;

            for (int i = 0; i < drawerSlotCount; i++)
            {
                ScanBarcodeResult result = scanResult.FirstOrDefault(x => x.DrawerSlot == i);
                string barcode = _barcodesTracker.GetPlateBarcodeAt(drawerID, i);
                bool plateHasPcrCommand = _commandsContainer.ContainsPcrCommand(barcode);
                bool isPlatePresentInSlot = platesPresence[i];

                _logger.LogInfo($"D{drawerID}S{i} barcodeAssign({plateHasPcrCommand}) {barcode}, scannedBarcode({isPlatePresentInSlot}) {result?.Barcode}");

                if (isPlatePresentInSlot && plateHasPcrCommand)
                {
                    _logger.LogWarn($"Shall not put plate on drawer {drawerID} slot {i} because it is booked for plate {barcode}");
                    occupiedSlots.Add(i);
                }
            }

            return occupiedSlots.Count == 0;
        }

        /// <summary>
        /// The counter grows even when the scan returned no results, so a drawer with an empty scan
        /// still counts as initialized.
        /// </summary>
        private void InitializeDrawerSlotsStatus(ScanBarcodeTask scanBarcodeTask)
        {
            _numberOfInitializedDrawers++;

            if (scanBarcodeTask.Result == null || scanBarcodeTask.Result.Count == 0)
            {
                return;
            }

            IDrawerModule drawerModule = _drawerModules[scanBarcodeTask.DrawerID];

            foreach (ScanBarcodeResult barcodeScanResult in scanBarcodeTask.Result)
            {
                if (barcodeScanResult.ErrorCode == ServiceResponseCode.Ok && !string.IsNullOrEmpty(barcodeScanResult.Barcode))
                {
                    drawerModule.Slots[barcodeScanResult.DrawerSlot].IsPlatePresentInSlot = true;
                }
            }

            // Persists the updated slot presence once, after all Ok results have been applied.
            drawerModule.UpdateDrawerPlatesStatusFile();
        }

        /// <summary>
        /// Started maps to not finished, and Completed or Failed map to finished. Any other state
        /// throws, and the exception reaches NotifyTaskStateChange and its caller.
        /// </summary>
        private static void UpdateUiWithBarcodeScanningStatusAsync(ScanBarcodeTask task)
        {
            ScanBarcodeOperation scanBarcodeOperation = task.State switch
            {
                TaskState.Started        => new ScanBarcodeOperation(false, task.DrawerID),
                TaskState.Completed or
                TaskState.Failed         => new ScanBarcodeOperation(true, task.DrawerID),
                _                        => throw new Exception($"unhandled new state {task.State}"),
            };

            RedbusMessageBus.Instance.EventBus.PublishAsync(new PayloadEvent<ScanBarcodeOperation>(scanBarcodeOperation));   // deprecated
        }

        /// <summary>
        /// A null barcode gives false. Otherwise the barcode must start with "TC" and the tracker
        /// must report that plate in a TC module.
        /// </summary>
        private bool IsTcCalibrationPlateInTcModule(string barcode)
        {
            return barcode != null && barcode.StartsWith("TC") && _barcodesTracker.IsPlateInTcModule(barcode);
        }

        // because of access to the cache manager, need to be locked
        private void QueueScanBarcode(int drawerId, bool[] platesPresence, bool initialDrawerCheck = false)
        {
            using (_hardwareInfo.ModulesLock.Lock())
            {
                // No scan is queued while the hand or any drawer is faulted; the next successful
                // retract queues it again.
                if (_handModule.IsFaulted || _drawerModules.Any(d => d.IsFaulted))
                {
                    return;
                }

                List<ScanBarcodeTask> scanBarcodeTasks = _tasksContainer.ScanBarcodeTasks;
                // At most one pending scan per drawer: a newer request replaces the older one, so
                // only the latest presence snapshot is kept.
                int removedCnt = scanBarcodeTasks.RemoveAll(x => x.DrawerID == drawerId);

                scanBarcodeTasks.Add(new ScanBarcodeTask(drawerId, platesPresence) {IsCheckingDrawerState = initialDrawerCheck});

                _logger.LogInfo($"{(removedCnt != 0 ? $"Removed ScanBarcodeTask because new task will be added." : string.Empty)}. " +
                                $"Added new {nameof(ScanBarcodeTask)} for {drawerId}. {_tasksContainer}");
                
                _areNextIteration.Set();
            }
        }

        // Because of access to the drawer module, need to be locked
        private void PresetBarcodeTrackerForNotEmptySlot(int drawerId, bool[] platesPresence)
        {
            using (_hardwareInfo.ModulesLock.Lock())
            {
                if (_handModule.IsFaulted || _drawerModules.Any(d => d.IsFaulted))
                {
                    return;
                }

                int slotCount = _drawerModules[drawerId].SlotCount;

                for (int i = 0; i < slotCount; i++)
                {
                    string barcodeAssigned = _barcodesTracker.GetPlateBarcodeAt(drawerId, i);
                    bool isPlatePresentInSlot = platesPresence[i];
                    bool plateHasPcrCommand = _commandsContainer.ContainsPcrCommand(barcodeAssigned);
                    bool isTcCalibrationPlateInModule = IsTcCalibrationPlateInTcModule(barcodeAssigned);

                    // A present slot gets an empty barcode, to be filled by the scan. An absent
                    // slot that still tracks a barcode, whose plate has no PCR command and is not
                    // a TC calibration plate in a module, is cleared to null and its command is
                    // removed.
                    if (isPlatePresentInSlot)
                    {
                        _barcodesTracker.SetPlateBarcodeAt(drawerId, i, string.Empty);
                    }
                    // This situation can happen when a plate & protocol added to the system and before plate barcode scanning, the user forcefully removed the plate from the slot. 
                    else if (barcodeAssigned != null && !plateHasPcrCommand && !isTcCalibrationPlateInModule)
                    {
                        _logger.LogInfo($"Plate removed from drawer {drawerId + 1} slot {i + 1} previousBarcode={barcodeAssigned} plateHasPcrCommand={plateHasPcrCommand} plateIsTcCalibrationPlateInModule={isTcCalibrationPlateInModule}");
                        _barcodesTracker.SetPlateBarcodeAt(drawerId, i, null);
                        _commandsContainer.RemoveCommand(barcodeAssigned);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one flag per slot from the drawer sensors. A read that does not return Ok counts
        /// as a plate present, so a slot with an unreadable sensor is still scanned and checked for
        /// conflicts.
        /// </summary>
        private bool[] GetPlatesPresence(int drawerId)
        {
            int slotCount = _drawerModules[drawerId].SlotCount;
            bool[] platesPresence = new bool[slotCount];

            for (int i = 0; i < slotCount; i++)
            {
                bool isPlateExist = _drawerModules[drawerId].IsPlateExist(i, out ServiceResponseCode statusCode);
                if (statusCode != ServiceResponseCode.Ok)
                {
                    isPlateExist = true;
                }
                platesPresence[i] = isPlateExist;

                _logger.LogDebug($"Drawer{drawerId}, Plate presence slot {i} = {isPlateExist}.");
            }

            return platesPresence;
        }

        /// <summary>
        /// Every iteration handles, in this order, barcode scans, return moves, prime-and-roll,
        /// thermocycler and imaging tasks. All of this runs in one lock block, so notifications
        /// cannot change the queues halfway through an iteration.
        /// </summary>
        private void WorkerLoop()
        {
            while (true)
            {
                _areNextIteration.WaitOne();

                _logger.LogDebug($"WorkerLoop, before lock");
                using (_hardwareInfo.ModulesLock.Lock())
                {
                    _logger.LogDebug($"WorkerLoop, entered lock");
                    ProcessNextScanBarcodeTasks();
                    ProcessNextReturnPlateTask();
                    ProcessNextTask(_tasksContainer.PrimeAndRollTasks, _commandEvaluator.TryCreatePcrCommand);
                    ProcessNextTask(_tasksContainer.ThermoCyclerTasks, _commandEvaluator.TryCreatePcrCommand);
                    ProcessNextTask(_tasksContainer.ImagingTasks, _commandEvaluator.TryCreatePcrCommand);

                    PostponedPlatesCheckNeeded.Invoke(this, EventArgs.Empty);
                }
                _logger.LogDebug($"WorkerLoop, exited lock");
            }
        }

        private void ProcessNextScanBarcodeTasks()
        {
            // A scan needs the hand, so nothing is scanned while the hand is busy.
            if (!_handModule.Free)
            {
                return;
            }

            for (int i = 0; i < _tasksContainer.ScanBarcodeTasks.Count; i++)
            {
                ScanBarcodeTask scanBarcodeTask = _tasksContainer.ScanBarcodeTasks[i];

                bool isDrawerStateRetracted = _drawerModules[scanBarcodeTask.DrawerID].CurrentState == DrawerModuleState.IdleRetracted;
                bool isBooked = _drawerModules[scanBarcodeTask.DrawerID].Booked;

                // Only a drawer that is idle, retracted and not booked can be scanned; pending
                // scans for other drawers wait for a later iteration.
                if (isDrawerStateRetracted && !isBooked)
                {
                    _logger.LogInfo("Removing one ScanBarcodeTask in order to process it.");

                    // The task is removed before its command starts, and the loop stops, so the
                    // index shift caused by RemoveAt does not matter.
                    _tasksContainer.ScanBarcodeTasks.RemoveAt(i);

                    _logger.LogDebug($"Executing async command: {nameof(ScanBarcodeCommand)}");
                    
                    Console.WriteLine($"NormalOperator :: Task {scanBarcodeTask.GetType().Name}: {scanBarcodeTask}");                                        
                    ScanBarcodeCommand scanBarcodeCommand = new (_handModule, _barcodeScannerModule, scanBarcodeTask, _drawerModules[scanBarcodeTask.DrawerID], this, _barcodesTracker, _cacheService, _logger);
                    scanBarcodeCommand.RunAsync();
                    
                    break;
                }
            }
        }
        
        private void ProcessNextReturnPlateTask()
        {
            // Wraps the move-plate factory so it matches the shared delegate shape; return moves
            // never report modules for emergency clearing.
            ProcessNextTask(_tasksContainer.ReturnTasks, (MovePlateTask task, out ServiceResponseCode code, out IEnumerable<IModule> modules) =>
            {
                modules = null;
                return _commandEvaluator.TryCreateMovePlateCommand(task, out code);
            });
        }
        
        /// <summary>
        /// Sorts by priority, then asks the factory for a command for each task in turn. The first
        /// task that can run is registered, removed and started, and the pass ends. Tasks that
        /// cannot run are postponed, failed or used to free modules, depending on why no command
        /// was created.
        /// </summary>
        private void ProcessNextTask<TTask, TCommand>(List<TTask> tasks, CommandFactory<TCommand, TTask> commandFactory)
            where TTask : TaskWithPlateBase
            where TCommand: ICommand
        {
            tasks.Sort(CompareTaskPriority);

            List<TTask> tasksWithError = new ();
            for (int i = 0; i < tasks.Count; i++)
            {
                TTask task = tasks[i];

                // The factory runs for every task it reaches, including tasks that
                // CanProcessTaskWithCurrentExecutionTask then holds back.
                ICommand command = commandFactory(task, out ServiceResponseCode responseCode, out IEnumerable<IModule> modulesOnEmergencyClear);
                if (CanProcessTaskWithCurrentExecutionTask(task) && command is not null)
                {
                    // The command is registered under the plate's barcode before it runs, so
                    // position lookups and aborts can find it at once.
                    UpdateCommandsContainer(command, task);

                    _logger.LogInfo($"Removing one {task.GetType().Name} in order to execute it.");

                    tasks.RemoveAt(i);

                    Console.WriteLine($"NormalOperator :: Task {task.GetType().Name}: {task}");
                    
                    command.RunAsync();
                    break;
                }

                bool isHandFaulted = _handModule.IsFaulted;
                PlatePositionAtDrawer plateDrawer = _barcodesTracker.SearchBarcodeInDrawer(task.PlateInfo.Barcode);
                IDrawerModule drawerFaulted = _drawerModules.FirstOrDefault(x => x.Name == plateDrawer?.Module?.Name && x.IsFaulted);

                // An excluded module postpones the plate: the task leaves the queue, and the pass
                // ends at once.
                if (responseCode == ServiceResponseCode.ModulesExcluded)
                {
                    _logger.LogWarn($"[SUBSEQUENT] Cannot create command from task {task.Name} for plate {task.PlateInfo.Barcode} due to module exclusion. Postponing plate...");
                    PostponePlateNeeded.Invoke(this, new SubsequentErrorEventArgs(task));
                    PostponedPlatesCheckNeeded.Invoke(this, EventArgs.Empty);
                    tasks.RemoveAt(i);
                    return;
                }

                if (isHandFaulted || responseCode != ServiceResponseCode.Ok)
                {
                    ServiceResponseCode errorCode = task.ErrorCode;

                    // OverrideError keeps the task's own error code. Otherwise the hand's error
                    // wins over the factory's response code when the hand is faulted.
                    if (!task.OverrideError)
                    {
                        errorCode = isHandFaulted ? _handModule.ErrorCode : responseCode;
                    }

                    _logger.LogDebug($"Cannot perform Task:{task}. Required module is faulty ({errorCode}).");
                    task.State = TaskState.SubsequentError;
                    task.ErrorCode = errorCode;
                    TaskStateChanged?.Invoke(this, new TaskStateChangedEventArgs(task));
                    tasksWithError.Add(task);

                    UpdateCommandsContainer(task);
                }
                else if (command is null && drawerFaulted is not null)
                {
                    ServiceResponseCode errorCode = drawerFaulted.ErrorCode;
                    _logger.LogDebug($"Cannot perform Task:{task}. Required drawer {drawerFaulted.Name} is faulty ({errorCode}).");

                    task.State = TaskState.SubsequentError;
                    task.ErrorCode = errorCode;
                    TaskStateChanged?.Invoke(this, new TaskStateChangedEventArgs(task));
                    tasksWithError.Add(task);

                    UpdateCommandsContainer(task);
                }
                else if (modulesOnEmergencyClear is not null)
                {
                    bool breakNecessary = false;
                    for (int j = 0; !breakNecessary && j < modulesOnEmergencyClear.Count(); j++)
                    {
                        breakNecessary = TryExecuteReturnPlateToFreeModule(modulesOnEmergencyClear.ElementAt(j));
                    }
                }
            }

            // Removal is deferred to here so the index-based loop above is not disturbed.
            foreach (TTask task in tasksWithError) //Eliminate the tasks with error
            {
                _logger.LogInfo($"Removing {task.GetType().Name}, could not be performed.");
                tasks.Remove(task);
            }
        }

        /// <summary>
        /// Returns true when the plate in the module can already move on by itself. Otherwise it
        /// tries to queue an optimization return that moves the plate back to its drawer.
        /// </summary>
        private bool TryExecuteReturnPlateToFreeModule(IModule module)
        {
            if (IsAbleToExecuteFurtherTasks(module))
            {
                return true;
            }

            return CreateOptimizationTask(module);
        }

        /// <summary>
        /// Returns true when the module holds no command. It reuses a pending optimization move,
        /// reset to Submitted, or creates a new one. The task is queued and processed at once only
        /// if a move command can be built for it; otherwise it returns false.
        /// </summary>
        private bool CreateOptimizationTask(IModule module)
        {
            INormalProtocolCommand stuckedProtocol = _commandsContainer.GetCommand(module);
            if (stuckedProtocol is null)
            {
                return true;
            }

            IPlateInfo plateInfo = stuckedProtocol.ProtocolTask.PlateInfo;

            _logger.LogInfo($"Stucked plate: {plateInfo.Barcode} - {stuckedProtocol.ProtocolTask.Name} : to optimization. Execution Count: {stuckedProtocol.ProtocolTask.ExecutionCountManager.ExecutionCount}");

            MovePlateTask returnToDrawerTask;
            if (stuckedProtocol is MovePlateCommand && stuckedProtocol.ProtocolTask is MovePlateTask {Type: ReturnTaskType.Optimization} movePlateTask)
            {
                returnToDrawerTask = movePlateTask;
                returnToDrawerTask.ResetTask(TaskState.Submitted);
            }
            else
            {
                returnToDrawerTask = new MovePlateTask(plateInfo, ReturnTaskType.Optimization)
                {
                    IsAutomaticSealerUsed = stuckedProtocol.ProtocolTask.IsAutomaticSealerUsed
                };
            }

            // The command created here only proves that the move is possible; it is dropped, and
            // ProcessNextReturnPlateTask creates the real one.
            if (_commandEvaluator.TryCreateMovePlateCommand(returnToDrawerTask, out _) is not null)
            {
                _logger.LogDebug("Create return task to optimize module usage. Plate:" + plateInfo.Barcode + ", Module:" + module.Name);

                _tasksContainer.ReturnTasks.Add(returnToDrawerTask);
                _logger.LogInfo($"Added {nameof(MovePlateTask)} in order to return plate to free module. {_tasksContainer}");

                ProcessNextReturnPlateTask();
                return true;
            }

            return false;
        }

        /// <summary>
        /// True when the module holds nothing, when its plate is already on a move that is not an
        /// optimization move, or when the plate's queued return, prime-and-roll or thermocycler
        /// task could be turned into a command now.
        /// </summary>
        private bool IsAbleToExecuteFurtherTasks(IModule module)
        {
            // check whether the plate is in the position to give way to other tasks
            INormalProtocolCommand stuckedProtocol = _commandsContainer.GetCommand(module);
            if (stuckedProtocol is null or MovePlateCommand {ProtocolTask: not MovePlateTask {Type: ReturnTaskType.Optimization}})
            {
                _logger.LogInfo("Plate is beeing returned.");
                return true;
            }
            
            IPlateInfo stuckedPlate = stuckedProtocol.ProtocolTask.PlateInfo;
            _logger.LogInfo($"Stucked plate: {stuckedPlate.Barcode} - {stuckedProtocol.ProtocolTask.Name}");

            // if there is a removing task for the stucked plate, no need to care about it
            MovePlateTask returnTask = _tasksContainer.ReturnTasks.Find(e => e.PlateInfo.Equals(stuckedPlate));
            if (returnTask is not null && _commandEvaluator.TryCreateMovePlateCommand(returnTask, out ServiceResponseCode _) is not null)
            {
                _logger.LogInfo("Possible to create return task. No need to return plate to free module.");
                return true;
            }

            // if there is a further task for the stucked plate, no need to care about it
            PrimeAndRollTask primeTask = _tasksContainer.PrimeAndRollTasks.Find(e => e.PlateInfo.Equals(stuckedPlate));
            if (primeTask is not null && _commandEvaluator.TryCreatePcrCommand(primeTask, out _, out IEnumerable<IModule> _) is not null)
            {
                _logger.LogInfo("Possible to create prime and roll task. No need to return plate to free module.");
                return true;
            }

            ThermocycleTask thermoTask = _tasksContainer.ThermoCyclerTasks.Find(e => e.PlateInfo.Equals(stuckedPlate));
            if (thermoTask is not null && _commandEvaluator.TryCreatePcrCommand(thermoTask, out _, out IEnumerable<IModule> _) is not null)
            {
                _logger.LogInfo("Possible to create thermo cycler task. No need to return plate to free module.");
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// When the container reports tasks with a higher execution count, only retries (execution
        /// count 2 or more) and emergency-restore moves may start. For example, a first-run task
        /// with count 1 waits.
        /// </summary>
        private bool CanProcessTaskWithCurrentExecutionTask<TTask>(TTask task) where TTask : TaskWithPlateBase
        {
            if (!_commandsContainer.OperatorProcessingTasksWithHigherExecutionCount())
            {
                return true;
            }

            return task.ExecutionCountManager.ExecutionCount >= 2 || task is MovePlateTask {Type: ReturnTaskType.EmergencyRestore };
        }

        /// <summary>
        /// InProgress tasks sort before all others. Within the same group, tasks are ordered by
        /// ascending PlateInfo.Priority; for example, priorities 2 and 5 put the priority-2 task
        /// first.
        /// </summary>
        private static int CompareTaskPriority<TTask>(TTask task1, TTask task2) where TTask : TaskWithPlateBase
        {
            // Specific cases need to be prioritized.
            if (task1.State == TaskState.InProgress && task2.State == TaskState.InProgress)
            {
                return task1.PlateInfo.Priority.CompareTo(task2.PlateInfo.Priority);
            }

            if (task1.State == TaskState.InProgress && task2.State != TaskState.InProgress)
            {
                return -1;
            }

            if (task2.State == TaskState.InProgress && task1.State != TaskState.InProgress)
            {
                return 1;
            }

            return task1.PlateInfo.Priority.CompareTo(task2.PlateInfo.Priority);
        }

        /// <summary>
        /// Every command created for a plate task must be a protocol command. Anything else throws
        /// before RunAsync, so that command never starts.
        /// </summary>
        private void UpdateCommandsContainer(ICommand command, TaskWithPlateBase task)
        {
            if (command is INormalProtocolCommand protocolCommand)
            {
                _commandsContainer.AddOrReplaceCommand(task.PlateInfo.Barcode, protocolCommand);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }
        
        /// <summary>
        /// A WrongContentOfSealedPlate error faults the hand. Any other hand-moving issue faults
        /// the drawer slot or the module where the plate is, and a null position faults nothing. In
        /// both cases the task is marked SubsequentError and reported.
        /// </summary>
        private void HandleHandMovingIssue(TaskWithPlateBase task, PlatePosition pos)
        {
            if (task.ErrorCode == ServiceResponseCode.WrongContentOfSealedPlate)
            {
                _logger.LogError("[SUBSEQUENT] Setting error because of Hand Moving issues. Plate=" + task.PlateInfo.Barcode + ", Task=" + task.Name);
                _handModule.SetFault(task.ErrorCode);
                task.State = TaskState.SubsequentError;
            }
            else // hand teach issue 
            {
                _logger.LogError("[SUBSEQUENT] Setting error because of Hand Teaching issues. Plate=" + task.PlateInfo.Barcode + ", Task=" + task.Name);

                if (pos is PlatePositionAtDrawer { Module: IDrawerModule drawer } positionAtDrawer)
                {
                    drawer.Slots[positionAtDrawer.DrawerSlot].SetStatus(task.ErrorCode);
                }
                else
                {
                    pos?.Module.SetFault(task.ErrorCode);
                }
                task.State = TaskState.SubsequentError;
            }
            
            TaskStateChanged?.Invoke(this, new TaskStateChangedEventArgs(task));
        
            // Plate store tracking
            UpdateCommandsContainer(task);
        }

        /// <summary>
        /// Builds a text with the plate's current module and the command's target, using "n/a"
        /// wherever the position or command is null.
        /// </summary>
        private string LogPosition(PlatePosition pos, INormalProtocolCommand protocolCommand)
        {
            StringBuilder sb = new();

            sb.Append($"Plate position (B:{protocolCommand?.ProtocolTask.PlateInfo.Barcode ?? "n/a"}): {pos?.Module.Name ?? "n/a"} (Pos={pos?.GetType().Name ?? "n/a"})");
            sb.AppendLine($"Target position: {protocolCommand?.TargetModule.Name ?? "n/a"} (Command={protocolCommand?.GetType().Name ?? "n/a"})");

            return sb.ToString();
        }

        /// <summary>
        /// Emergency-restore moves and tasks whose error is Ok are left alone. Otherwise the module
        /// at the plate's position, or its target, is excluded, and clamping is started where
        /// possible.
        /// </summary>
        private void ExcludeModule(TaskWithPlateBase task)
        {
            if (task is MovePlateTask { Type: ReturnTaskType.EmergencyRestore })
            {
                return;
            }

            if (task.ErrorCode == ServiceResponseCode.Ok)
            {
                return;
            }

            PlatePosition pos = _commandEvaluator.GetCurrentPlatePosition(task.PlateInfo.Barcode, out INormalProtocolCommand protocolCommand);
            Exclude(pos, protocolCommand, true);
            ClampModule(pos, protocolCommand);
        }

        /// <summary>
        /// Uses the same position and target cases as SetErrorOnExcludedModule; the flag chooses
        /// between excluding and restoring. When nothing matches, for example when the position is
        /// null, only the log line is written.
        /// </summary>
        private void Exclude(PlatePosition pos, INormalProtocolCommand protocolCommand, bool exclude)
        {
            string action = exclude ? "Excluding" : "Restoring";
            _logger.LogWarn($"[SUBSEQUENT] {action} module. Plate={protocolCommand?.ProtocolTask.PlateInfo.Barcode} \n {LogPosition(pos, protocolCommand)}");
            
            switch (pos, protocolCommand)
            {
                case  ({ Module: IDrawerModule }, _)
                    when pos is PlatePositionAtDrawer drawerPosition && pos.Module is IDrawerModule drawerModule:
                {
                    IDrawerSlot slot = drawerModule.Slots[drawerPosition.DrawerSlot];
                    slot.SetExcluded(exclude);
                    _logger.LogWarn($"[SUBSEQUENT] {action} drawer slot. Module=D{drawerModule.ID}S{drawerPosition.DrawerSlot}");
                    break;
                }
                case ({ Module: IHandModule }, { TargetModule: IDrawerModule }):
                {
                    // The plate's initial drawer slot is excluded because that is where a return
                    // to the drawer would put it.
                    PlatePositionAtDrawer drawerPosition = protocolCommand.ProtocolTask.PlateInfo.InitialPositionAtDrawer;

                    if (drawerPosition.Module is not IDrawerModule drawerModule)
                    {
                        return;
                    }
                    
                    IDrawerSlot drawerSlot = drawerModule.Slots[drawerPosition.DrawerSlot];
                    drawerSlot.SetExcluded(exclude);

                    // For an optimization return, the module the plate came from is excluded too.
                    if (protocolCommand is MovePlateCommand {ProtocolTask: MovePlateTask {Type: ReturnTaskType.Optimization}} optimizingReturnCommand)
                    {
                        optimizingReturnCommand.FromModule.SetExcluded(exclude);
                    }
                    
                    _logger.LogWarn($"[SUBSEQUENT] {action} drawer slot (and source module if optimization). Plate in hand. Module=D{drawerModule.ID}S{drawerPosition.DrawerSlot}");
                    break;
                }
                case ({ Module: IHandModule }, { TargetModule: IModuleWithClamper }):
                    protocolCommand.TargetModule.SetExcluded(exclude);
                    _logger.LogWarn($"[SUBSEQUENT] {action} target module. Plate in Hand Module. Module={protocolCommand.TargetModule.Name}");
                    break;
                case ({ Module: IModuleWithClamper }, _):
                    pos.Module.SetExcluded(exclude);
                    _logger.LogWarn($"[SUBSEQUENT] {action} module. Module={pos.Module.GetType().Name}");
                    break;
            }
        }

        /// <summary>
        /// With the plate in the hand or a drawer, the target module is clamped; with the plate
        /// inside a clamper module, that module is clamped. Only a module that reports CanBeClamped
        /// is clamped. The task is stored but not awaited here.
        /// </summary>
        private void ClampModule(PlatePosition position, INormalProtocolCommand protocolCommand)
        {
            _logger.LogWarn($"[SUBSEQUENT] Clamping modules if possible. Plate={protocolCommand?.ProtocolTask.PlateInfo.Barcode}");

            if (position is { Module: IHandModule or IDrawerModule })
            {
                if (protocolCommand?.TargetModule is IModuleWithClamper moduleWithClamper && moduleWithClamper.CanBeClamped())
                {
                    _safePositionTask = GetSafePositionTask(moduleWithClamper);
                }
            }
            else if (position?.Module is IModuleWithClamper clampedModule && clampedModule.CanBeClamped())
            {
                _safePositionTask = GetSafePositionTask(clampedModule);
            }
        }

        /// <summary>
        /// Only normal and emergency-restore return moves release the plate's command entry; other
        /// tasks keep it.
        /// </summary>
        private void UpdateCommandsContainer(TaskWithPlateBase task)
        {
            switch (task)
            {
                case MovePlateTask {Type: ReturnTaskType.Normal or ReturnTaskType.EmergencyRestore }:
                    _commandsContainer.RemoveCommand(task.PlateInfo.Barcode);
                    break;
            }
        }

        /// <summary>
        /// Takes the plate's position from its command or, failing that, from the drawer search. It
        /// passes only drawers that no task has booked, and blocks until the clear-and-home command
        /// finishes.
        /// </summary>
        private void ClearErrorAndHomeModule(string barcode, IModule faultedModule)
        {
            INormalProtocolCommand command = _commandsContainer.GetCommand(barcode);
            PlatePosition position = command?.CurrentPlatePosition ?? _barcodesTracker.SearchBarcodeInDrawer(barcode);
            ClearAndHomeTask clearTask = new ClearAndHomeTask(position);

            ClearAndHomeModuleCommand command1 = new ClearAndHomeModuleCommand(faultedModule, _drawerModules.ToList().FindAll(x => x.BookedBy is null), _errorClearingService, clearTask, _logger);
            command1.RunAsync().Wait();
        }

        /// <summary>
        /// Starts the clamping command for the module and returns its running task.
        /// </summary>
        private Task GetSafePositionTask(IModuleWithClamper moduleWithClamper)
        {
            SafePositionCommand command = new (moduleWithClamper, new SafePositionTask(), this, _logger);
            return command.RunAsync();
        }
    }
}
