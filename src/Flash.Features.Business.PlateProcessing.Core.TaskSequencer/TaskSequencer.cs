using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Flash.Common;
using Flash.Common.ErrorLogger.Abstractions;
using Flash.Common.Infrastructure.Attributes;
using Flash.Common.ServiceResponse;
using Flash.Configuration;
using Flash.DataModel.EventArguments;
using Flash.DataModel.Microplate;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.DataModel.RunSteps;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Abstractions.PlateSequencer;
using Flash.Features.Business.PlateProcessing.Abstractions.TaskSequencer;
using Flash.Features.Business.PlateProcessing.Abstractions.TaskSequencer.PlatePriority;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Other.DrawerCommand;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using Flash.Features.Business.PlateProcessing.Operator.Commands.ScanBarcodeCommand;
using Flash.Features.Business.PlateProcessing.Operator.Operator;
using Flash.Features.Business.PlateProcessing.Operator.Operator.Validation;
using Flash.Features.LowLevel.AuditTrail.Abstractions;
using Flash.Features.LowLevel.InstrumentBuilder.Abstractions;
using Flash.Features.LowLevel.Logging.Abstractions.Loggers;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Infrastructure.Messaging.Abstractions.Messages;
using Flash.Module.Drawer;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.MicroplateStore.Abstractions;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Motor;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using HardwareInfo = Flash.Common.Services.HardwareInfo.Abstractions.IHardwareInfo;

namespace Flash.Features.Business.PlateProcessing.Core.TaskSequencer
{
    using PlateSequencer = Flash.Features.Business.PlateProcessing.Abstractions.PlateSequencer.PlateSequencer;
    /// <summary>
    /// Maps drawer slots to plate sequencers, turns run steps into tasks and feeds each plate's
    /// next task to the operator. Public entries take ModulesLock, and helpers such as
    /// TryFeedOperatorWithNextTasks, FindPlate and AbortPlateSequencer take it again, so the lock
    /// must let the same thread enter twice.
    /// </summary>
    internal sealed class TaskSequencer : ITaskSequencer, IPlatePriorityController
    {
        /// <summary>
        /// Static, so it is shared by every instance. Only ModifyPriority takes it.
        /// </summary>
        private static readonly object _sync = new object();

        private readonly IAuditTrailService _auditTrailService;
        private readonly ICSWLogger _logger;
        private readonly IDrawerState[] _drawerStates;
        private readonly HardwareInfo _hardwareInfo;
        private readonly IMessageBus _messageBus;
        private readonly IMicroplateReferenceRepository _microplateReferenceRepository;
        private readonly INormalOperator _operator;
        private readonly IProfileValidator _profileValidator;
        private readonly IRunStepToTaskConverter _runStepToTaskConverter;
        private readonly CalibrationPlateTypeConfigJson? _calibrationPlateTypes;
        private readonly IPlateSequencersContainer _platesContainer;
        private readonly ITriggerNotifier? _triggerNotifier;

        public event EventHandler<IPlate>? CalibrationPlateAdded;
        public event EventHandler<IPlate>? PlateAdded;
        public event EventHandler<PlateRemovedEventArgs>? PlateRemoved;
        public event EventHandler<IPlate>? ReloadPlateInfo;
        public event EventHandler<IPlate>? RunningPlateRemovedFromDrawer;
        public event EventHandler<PlateStateChangedEventArgs>? PlateStateChanged;
        public event EventHandler<PlatePriorityChangedEventArgs>? PlatePriorityChanged;

        public TaskSequencer(
            INormalOperator normalOperator,
            IInstrumentModules instrumentModules,
            IMicroplateReferenceRepository microplateReferenceRepository,
            IProfileValidator profileValidator,
            IRunStepToTaskConverter runStepToTaskConverter,
            ICacheService cacheService,
            ICSWLogger logger,
            IAuditTrailService auditTrailService,
            HardwareInfo hardwareInfo,
            IMessageBus messageBus,
            IPlateSequencersContainer plateSequencersContainer)
        {
            logger.LogInfo("Creating new instance of the TaskSequencer.");
            _logger = logger;
            _operator = normalOperator;
            _operator.TaskStateChanged += Operator_TaskStateChanged;
            _operator.PostponePlateNeeded += Operator_OnPostponePlateNeeded;
            _operator.SubsequentEventHandlingStarted += Operator_OnSubsequentEventHandlingStarted;
            _operator.SubsequentEventHandlingFinished += Operator_OnSubsequentEventHandlingFinished;
            _operator.SubsequentTaskHandlingNeeded += OperatorOnSubsequentTaskHandlingNeeded;
            _operator.PostponedPlatesCheckNeeded += OperatorPostponedPlatesCheckNeeded;

            // Without modules there are no drawers, and any drawer ID then indexes past the empty
            // array.
            _drawerStates = instrumentModules?.Drawers ?? Array.Empty<IDrawerState>();

            _microplateReferenceRepository = microplateReferenceRepository;
            _profileValidator = profileValidator;
            _runStepToTaskConverter = runStepToTaskConverter;
            _calibrationPlateTypes = cacheService?.GetConfigCacheItem<CalibrationPlateTypeConfigJson>(ConfigCacheKey.CalibrationPlateTypes);
            _auditTrailService = auditTrailService;
            _hardwareInfo = hardwareInfo;
            _messageBus = messageBus;
            _platesContainer = plateSequencersContainer;
            // Null when the operator does not implement ITriggerNotifier. The retrigger after
            // postponing is then skipped.
            _triggerNotifier = _operator as ITriggerNotifier;
        }

        /// <summary>
        /// Invalid run steps get no task. Tasks are set only when neither the plate check nor any
        /// run step failed, apart from an expired plate. The Uuid is stored either way.
        /// </summary>
        public ServiceResponseCode SetRunStepsAndUuid(string plateBarcode, string newUuid, IReadOnlyList<RunStepBase> runSteps)
        {
            _logger.LogDebug(plateBarcode ?? "");
            using var _ = _hardwareInfo.ModulesLock.Lock();

            _logger.LogDebug($"{plateBarcode}, entering lock");

            PlateSequencer plateSequencer = _platesContainer.FindPlateByBarcode(plateBarcode);

            var newTasks = new List<RunStepTaskPair>();
            // Returns the plate's ErrorStatus, so an earlier code left on the plate also blocks
            // SetTasks below.
            ServiceResponseCode errorStatus = ValidatePlateDefinitionAndExpiry(plateSequencer.PlateInfo.Barcode);
            plateSequencer.SetUuid(newUuid);

            // Primary use case when different velocity profiles (therefore different automatic plate sealers) may be used is across several plates of the same run.
            // A different limitation developed over time to mean only one distinct velocity profile is allowed across all plates in the same run (which can be 1 or more plates).
            PrimeAndRollRunStep? primeAndRollRunStep = runSteps.OfType<PrimeAndRollRunStep>().FirstOrDefault();
            string? velocityProfile = primeAndRollRunStep?.VelocityProfile;
            // Decided from the first PrimeAndRoll step only. A run without one uses no automatic
            // sealer.
            bool automaticSealerUsed = IsAutomaticSealerUsed(plateSequencer, velocityProfile);

            foreach (RunStepBase runStep in runSteps)
            {
                runStep.ErrorStatus = _profileValidator.Validate(runStep, plateSequencer.PlateInfo.MicroplateReference);

                if (runStep.ErrorStatus == ServiceResponseCode.None)
                {
                    ProgressiveTaskBase task = _runStepToTaskConverter.Convert(runStep, plateSequencer, automaticSealerUsed);
                    newTasks.Add(new RunStepTaskPair(runStep, task));
                }
                else
                {
                    // The last failing step wins: if steps 2 and 5 fail, step 5's code is
                    // returned.
                    errorStatus = runStep.ErrorStatus;
                }
            }

            // Warning: This isn't correct if more than one velocity profile is used across multiple plates in the same run (regardless of how many plates currently exist)!
            // Be careful about when to sync this over. TaskRunner/Operator/Normal Operator/Task Sequencer might currently be the earliest place that this can be done,
            // because RunCommandHandler.Handle for example will only skip a plate if it is broken somehow and otherwise it is part of the same run.
            // Additional validation and error handling for this edge case would be required if this velocity profile update has to eventually move to ApplyRunCommandHandler.
            if (velocityProfile != null)
            {
                foreach (RunStepTaskPair pair in newTasks)
                {
                    pair.Task.IsAutomaticSealerUsed = automaticSealerUsed;
                }
            }

            // An expired plate still gets its tasks, but its ErrorStatus stays
            // InvalidExpirationDate, which RunPlate does not accept.
            if (errorStatus == ServiceResponseCode.None || errorStatus == ServiceResponseCode.InvalidExpirationDate)
            {
                // SetTasks fails only when the plate is not Idle.
                if (!plateSequencer.SetTasks(newTasks, automaticSealerUsed))
                {
                    _logger.LogError($"Cannot set tasks for plate {plateBarcode} {ServiceResponseCode.SetPlateTasksFailed}", null);
                    errorStatus = ServiceResponseCode.SetPlateTasksFailed;
                }
            }
            else
            {
                // On failure the plate keeps the tasks it had.
                plateSequencer.ErrorStatus = errorStatus;
            }

            _logger.LogDebug($"{plateBarcode}, exiting lock");

            return errorStatus;
        }

        public void AbortAllRunningPlates()
        {
            _logger.LogInfo("AbortAll");
            using var _ = _hardwareInfo.ModulesLock.Lock();

            // AbortPlateSequencer -> AbortPlate -> ResetState wants _plates to be in order of Priority and this moves them to ensure they are
            for (int i = 0; i < _platesContainer.SlotCount; i++)
            {
                PlateSequencer? plate = _platesContainer.GetPlate(i);
                if (plate == null)
                {
                    continue;
                }

                // The slot index becomes the new priority of a running plate; e.g. slot 3 ends at
                // priority 3. Plates in other states keep theirs.
                AbortPlateSequencer(plate, i);
            }
        }

        public void AbortRunningPlate(string barcode)
        {
            _logger.LogInfo(barcode ?? "");
            using var _ = _hardwareInfo.ModulesLock.Lock();

            PlateSequencer plate = _platesContainer.FindPlateByBarcode(barcode);

            AbortPlateSequencer(plate, -1); // Warning: Abort can't handle priority indexes bigger than _plates.Count() before or after running it, so newPriority is ignored
        }

        public void RunAllPlates(string runBy)
        {
            _logger.LogDebug("ExecuteAll");
            using (var _ = _hardwareInfo.ModulesLock.Lock())
            {
                // Exclusions are cleared only when no plate runs, so a new run leaves modules
                // excluded for running plates alone.
                ClearExclusionsWhenNecessary();

                _logger.LogDebug("Entering lock");

                // Index of the first plate count that is neither completed, nor running; The index also represents the number of running or completed plates count
                int processedPlatesCount = _platesContainer.RunningPlatesCount;
                // Newly run plates get priorities after the running ones, in slot order. With 2
                // running plates, three runnable plates get 2, 3 and 4. A plate that does not run
                // takes no number.
                foreach (PlateSequencer? plate in _platesContainer.EnumerateAllSlots())
                {
                    if (plate?.PlateInfo == null)
                    {
                        continue; // Skip a position that has no plate at a draw
                    }

                    // Refreshed first so RunPlate sees a current reference.
                    TryUpdateMicroplateReference(plate.PlateInfo.Barcode);
                    bool plateWasRun = plate.RunPlate(processedPlatesCount, runBy);
                    if (plateWasRun)
                    {
                        processedPlatesCount++;
                    }
                }
            }

            _logger.LogDebug("Exiting lock");

            // Called outside the using block; the method takes ModulesLock itself.
            TryFeedOperatorWithNextTasks();
        }

        public void RunPlate(string barcode, string runBy)
        {
            _logger.LogDebug(barcode ?? "");
            using (var _ = _hardwareInfo.ModulesLock.Lock())
            {
                ClearExclusionsWhenNecessary();

                _logger.LogDebug($"{barcode},entering lock");

                // Process plate only if it is not running and not completed => the priority
                // of the plate will be set as processInPriorityOrderCellsCounter, i.e. as last (there are processInPriorityOrderCellsCounter running or completed plates)
                int processInPriorityOrderCellsCounter = _platesContainer.RunningPlatesCount;

                PlateSequencer plateSequencer = _platesContainer.FindPlateByBarcode(barcode);

                TryUpdateMicroplateReference(barcode);
                // The result is not checked. A plate that cannot run is left as it was.
                plateSequencer.RunPlate(processInPriorityOrderCellsCounter, runBy);
            }

            _logger.LogDebug($"{barcode},exiting lock");

            TryFeedOperatorWithNextTasks();
        }

        public IReadOnlyList<IPlate> GetAllPlates()
        {
            using var _ = _hardwareInfo.ModulesLock.Lock();
            return _platesContainer.EnumerateAllSlots().ToArray();
        }

        public IPlate? GetPlate(string barcode)
        {
            using var _ = _hardwareInfo.ModulesLock.Lock();
            return _platesContainer.FindPlateByBarcode(barcode);
        }

        public bool IsAnyRunningPlates()
        {
            using var _ = _hardwareInfo.ModulesLock.Lock();
            return _platesContainer.RunningPlatesCount > 0; // Number of cells [0,processedPlatesCount) are occupied by (completed or running) plates
        }

        [UveCommand(9013)]
        public ServiceResponseCode IncreasePriority(string plateBarcode)
        {
            // Priority 0 is served first, so raising the priority swaps with the plate one number
            // lower.
            return ModifyPriority(plateBarcode, -1);
        }

        [UveCommand(9014)]
        public ServiceResponseCode DecreasePriority(string plateBarcode)
        {
            return ModifyPriority(plateBarcode, 1);
        }

        public void ResetPlateErrorStatus(string plateBarcode)
        {
            using var _ = _hardwareInfo.ModulesLock.Lock();
            _platesContainer.FindPlateByBarcode(plateBarcode).ErrorStatus = ServiceResponseCode.None;
        }

        public void ResetPlateState(string plateBarcode)
        {
            _logger.LogDebug(plateBarcode ?? "");
            using (var _ = _hardwareInfo.ModulesLock.Lock())
            {
                _logger.LogDebug($"{plateBarcode},entering lock");

                if (IsAnyRunningPlates())
                {
                    _logger.LogDebug("Ongoing task/plate found, resetting is not allowed!");
                    return;
                }

                // If the run steps validation is succeeded AND the state is to be set to Idle again, it means not all requirements for the task were met (e.g., a microplate barcode was not set!)
                PlateSequencer plateSequencer = _platesContainer.FindPlateByBarcode(plateBarcode);
                // Then the run steps are revalidated. Errors are only logged and do not touch the
                // plate's ErrorStatus.
                plateSequencer.ResetPlateState();
                foreach (RunStepBase runStep in plateSequencer.RunSteps)
                {
                    runStep.ErrorStatus = _profileValidator.Validate(runStep, plateSequencer.PlateInfo.MicroplateReference);

                    if (runStep.ErrorStatus != ServiceResponseCode.None)
                    {
                        _logger.LogDebug($"Run step error - {runStep.ErrorStatus}");
                    }
                }
            }

            _logger.LogDebug($"Set state to IDLE,{plateBarcode},exiting lock");
            TryFeedOperatorWithNextTasks();
        }

        // NOTE Note these are best-effortily implemented due to its rarity! Moreover, after postponing is done, one would need to backup the contents of plate-like objects in use!!!
        private void Operator_OnPostponePlateNeeded(object sender, SubsequentErrorEventArgs eventArgs)
        {
            TaskWithPlateBase task = eventArgs.Task;
            _logger.LogWarn($"[SUBSEQUENT] Subsequent error handler. Only postponing plate. [B]:{task.PlateInfo.Barcode} : {task.Name}. ErrorCode={task.ErrorCode}");
            PlateSequencer plateSequencer = _platesContainer.FindPlateByBarcode(task.PlateInfo.Barcode);

            if (plateSequencer != null)
            {
                // Passes through Postponing to ProcessingFinished in one call, so the plate counts
                // toward AllPlatesArePostponed at once. The handed-out task is put back in the
                // queue.
                plateSequencer.SubsequentContext = SubsequentContext.Postponing;
                plateSequencer.PostponePlate(withoutResetTask: false);
                plateSequencer.SubsequentContext = SubsequentContext.ProcessingFinished;
            }
        }

        private void Operator_OnSubsequentEventHandlingStarted(object sender, SubsequentErrorEventArgs eventArgs)
        {
            TaskWithPlateBase task = eventArgs.Task;
            PlateSequencer plateSequencer = _platesContainer.FindPlateByBarcode(task.PlateInfo.Barcode);
            if (plateSequencer != null)
            {
                // The handed-out task stays with the operator. Postponing does not yet count
                // toward AllPlatesArePostponed; that waits for the finished event.
                plateSequencer.PostponePlate(withoutResetTask: true);
                plateSequencer.SubsequentContext = SubsequentContext.Postponing;
            }
        }

        private void Operator_OnSubsequentEventHandlingFinished(object sender, SubsequentErrorEventArgs eventArgs)
        {
            TaskWithPlateBase task = eventArgs.Task;
            PlateSequencer plateSequencer = _platesContainer.FindPlateByBarcode(task.PlateInfo.Barcode);
            if (plateSequencer != null)
            {
                plateSequencer.SubsequentContext = SubsequentContext.ProcessingFinished;
            }

            string msg = GetRunningPlatesString();
            _logger.LogWarn($"[SUBSEQUENT] Postponed plates: \n{msg}");

            // May resume every postponed plate if this one was the last still being handled.
            HandlePostponedPlates();
        }

        private void OperatorPostponedPlatesCheckNeeded(object sender, EventArgs e)
        {
            string msg = GetRunningPlatesString();
            _logger.LogWarn($"[SUBSEQUENT] Postponed plates: \n{msg}");
            HandlePostponedPlates();
        }

        private void OperatorOnSubsequentTaskHandlingNeeded(object sender, SubsequentErrorEventArgs eventArgs)
        {
            TaskWithPlateBase task = eventArgs.Task;
            _logger.LogWarn(
                $"[SUBSEQUENT] Subsequent error occurred: " +
                $"[B]:{task.PlateInfo.Barcode} : {task.Name}. ErrorCode={task.ErrorCode} Retry number (max): {task.ExecutionCountManager.ExecutionCount} " +
                $"(Retrieve: {task.ExecutionCountManager.RetrieveExecutionCount} | Store: {task.ExecutionCountManager.StoreExecutionCount})");
            PlateSequencer plateSequencer = _platesContainer.FindPlateByBarcode(task.PlateInfo.Barcode);
            if (plateSequencer != null)
            {
                switch (task)
                {
                    case MovePlateTask movePlateTask
                    when movePlateTask.Type is ReturnTaskType.PreReturnPlateFromWorkcell
                        or ReturnTaskType.PreReturnPlateFromDrawer
                        or ReturnTaskType.ReturnPlateAfterRun:
                        HandleSubsequentReturnPlate(task, plateSequencer);
                        break;

                    default:
                        HandleProcessedTaskWhenSubsequent(task, plateSequencer);
                        break;
                }
            }
        }

        private void HandleProcessedTaskWhenSubsequent(TaskWithPlateBase task, PlateSequencer plateSequencer)
        {
            // The first failure postpones the plate and moves it last. The second restores it and
            // retries the task. A third or later faults the modules and the plate.
            switch (task.ExecutionCountManager.ExecutionCount)
            {
                case 1:
                    _logger.LogWarn("[SUBSEQUENT] Postponing plate. Plate=" + plateSequencer.PlateInfo.Barcode + " task=" + task.Name);
                    // Postponed first, so TryDequeueNextTask hands out nothing for this plate
                    // until it is restored.
                    plateSequencer.PostponePlate(withoutResetTask: false);
                    SetPriorityToLast(plateSequencer.PlateInfo.Barcode);
                    NotifyRunStepChanged(task, plateSequencer);
                    _triggerNotifier?.TriggerProcessNextTask(); // Warning: This might just retrigger instead of starting from scratch!
                    return;

                case 2:
                    _logger.LogWarn($"[SUBSEQUENT] Retry task for postponed plate. Plate={plateSequencer.PlateInfo.Barcode} : Task={task.Name} TaskCount={task.ExecutionCountManager.ExecutionCount} Err={task.ErrorCode} ");
                    plateSequencer.RestorePlate();
                    plateSequencer.RestorePreviousTask(); // Don't want to be coupled here, stating that previous task has to be task count of 0!
                    _hardwareInfo.ClearExclusions(); // These modules will be reset again, if the error is still occurring
                    TryFeedOperatorWithNextTasks();
                    NotifyRunStepChanged(task, plateSequencer);
                    return;

                // Reached only for counts of zero or below, since 1 and 2 are handled above.
                case < 3:
                    return;
            }

            _logger.LogWarn($"[SUBSEQUENT] Unable to process postponed plate. Faulting modules. Err={task.ErrorCode}");
            _operator.SetErrorOnExcludedModule(task);
            plateSequencer.SetError(task.ErrorCode);
            _platesContainer.RestoreAllPlates(); // Ensure that others returns will have intended priority
        }

        private void HandleSubsequentReturnPlate(TaskWithPlateBase task, PlateSequencer plateSequencer)
        {
            _logger.LogWarn("[SUBSEQUENT] Trying to handle subsequent error for return plate. Plate=" + plateSequencer.PlateInfo.Barcode + " task=" + task.Name);
            switch (task.ExecutionCountManager.ExecutionCount)
            {
                // Also covers counts of zero and below, so such a task is retried too.
                case int i when i <= 2:
                    _logger.LogWarn($"[SUBSEQUENT] Retry task. Plate={plateSequencer.PlateInfo.Barcode} : task={task.Name} TaskCount={task.ExecutionCountManager.ExecutionCount} Err={task.ErrorCode}");
                    task.ResetTask();

                    // The first retry of a return from a drawer or after a run moves the plate
                    // last.
                    if (task.ExecutionCountManager.ExecutionCount == 1 && task is not MovePlateTask { Type: ReturnTaskType.PreReturnPlateFromWorkcell })
                    {
                        // Set last return attempt as lowest priority
                        SetPriorityToLast(task.PlateInfo.Barcode);
                    }

                    if (task is MovePlateTask { Type: not ReturnTaskType.PreReturnPlateFromDrawer })
                    {
                        // Appended straight to the operator, bypassing the plate queue. A
                        // PreReturnPlateFromDrawer task is only reset here.
                        _operator.AppendTasks(new TaskWithPlateBase[] { task });
                    }

                    break;

                default:
                    // Go through normal process. Everything with this plate will stop.
                    _logger.LogWarn($"[SUBSEQUENT] Unable to process postponed plate for retry plate. Faulting modules. Err={task.ErrorCode}");
                    _operator.SetErrorOnExcludedModule(task);
                    plateSequencer.SetError(task.ErrorCode);

                    _platesContainer.RestoreAllPlates(); // Ensure that others returns will have intended priority
                    break;
            }
        }

        private void HandlePostponedPlates()
        {
            // Resumes only when every running plate is postponed and has finished handling. One
            // plate still being handled holds the others back.
            if (AllPlatesArePostponed())
            {
                _logger.LogWarn("[SUBSEQUENT] All plates are postponed. Unable to process more plates.");

                List<PlateSequencer> plates = _platesContainer
                    .EnumerateSlotsWithPlates()
                    .Where(c => c.IsRunning() && c.Postponed)
                    .OrderBy(c => c.PlateInfo.Priority)
                    .ToList();

                if (plates.Any()) // Must be cleared even if one
                {
                    _hardwareInfo.ClearExclusions();
                }

                // Restored in priority order, then fed together in one pass.
                foreach (PlateSequencer plate in plates)
                {
                    _logger.LogWarn("[SUBSEQUENT] Restoring postponed plate. Barcode=" + plate.PlateInfo.Barcode);
                    plate.RestorePlate();
                }

                TryFeedOperatorWithNextTasks();
            }
        }

        private bool AllPlatesArePostponed()
        {
            // At least one of plates should be running
            // All plates should be postponed
            // Condition to trigger resuming those plates

            List<PlateSequencer> plates =
                _platesContainer
                    .EnumerateSlotsWithPlates()
                    .Where(c => c.ExecutionState.IsRunning())
                    .ToList();

            // False when no plate is running. Only ProcessingFinished counts; Handling does not.
            return plates.Any() && plates.All(x => x != null && x.Postponed && x.SubsequentContext == SubsequentContext.ProcessingFinished);
        }

        private bool IsAutomaticSealerUsed(PlateSequencer plateSequencer, string velocityProfile)
        {
            // A null profile name matches no Uuid, so a run without PrimeAndRoll uses no automatic
            // sealer. A plate without a reference also gives null.
            VelocityProfile? vp = plateSequencer.PlateInfo.MicroplateReference?.VelocityProfiles.Find(x => x.Uuid.Equals(velocityProfile, StringComparison.OrdinalIgnoreCase));
            return vp != null && vp.Waypoints.Any(); // The velocity profile does not exist or has no points when manual plate sealer is used
        }

        private PlateSequencer CreatePlateAndSubscribe(string barcode, IMicroplateReference microPlateReference, ServiceResponseCode errorStatus, PlatePositionAtDrawer initialPosition)
        {
            var plateSequencer = new PlateSequencer(barcode, microPlateReference, errorStatus, initialPosition, _logger);
            // This subscription lets state changes move the priority and be raised again.
            // NotifyPlateRemovedAndUnsubscribe removes it.
            plateSequencer.PlateStateChanged += PlateSequencer_PlateStateChanged;
            return plateSequencer;
        }

        private void DecreasePlatePriority(IPlate plateSequencer)
        {
            _logger.LogDebug($"Automatically decrease plate priority ({plateSequencer.PlateInfo.Barcode})");

            PlateSequencer? nextPlateSequencer;
            // Sinks the plate past running plates with consecutive priorities. With this plate at
            // 1 and others at 2 and 3, it ends at 3 and the others at 1 and 2. A gap stops it:
            // with others at 2 and 4, it ends at 2.
            do
            {
                int nextPlatePriority = plateSequencer.PlateInfo.Priority + 1;
                nextPlateSequencer = _platesContainer.FindRunningPlateByPriority(nextPlatePriority);
                if (nextPlateSequencer != null)
                {
                    SwapPriority(plateSequencer, nextPlateSequencer);
                }
            }
            while (nextPlateSequencer != null);

            // Raised even when nothing moved.
            RaisePlatePriorityChanged();
        }

        private void TryFeedOperatorWithNextTasks()
        {
            using var _ = _hardwareInfo.ModulesLock.Lock();
            // One dequeue attempt per plate in slot order, all handed over in a single AppendTasks
            // call.
            var tasks = _platesContainer
                .EnumerateSlotsWithPlates()
                .Select(plateSequencer => plateSequencer.TryDequeueNextTask())
                .Where(task => task != null)
                .ToList();

            if (tasks.Count > 0)
            {
                _operator.AppendTasks(tasks!);
            }
        }

        private PlateSequencer FindPlate(string barcode)
        {
            using var _ = _hardwareInfo.ModulesLock.Lock();
            return _platesContainer.FindPlateByBarcode(barcode);
        }

        /// <summary>
        /// Absolute slot index: the slot counts of all lower drawers plus the slot. With drawers of
        /// 4 and 6 slots, drawer 1 slot 2 gives 6. Drawer IDs are used as array indexes.
        /// </summary>
        private int GetPlateIndex(int drawerID, int drawerSlot)
        {
            int index = 0;
            for (int i = 0; i < drawerID; ++i)
            {
                index += _drawerStates[i].SlotCount;
            }

            index += drawerSlot;
            return index;
        }

        private PlateSequencer HandleFailedScanBarcode(string barcode, ServiceResponseCode errorCode, int plateIndex, PlatePositionAtDrawer platePosition)
        {
            // The new plate carries the scan error and replaces whatever sat in the slot. The old
            // plate is reported as removed, not moved.
            PlateSequencer plate = CreatePlateAndSubscribe(barcode, null, errorCode, platePosition);

            if (_platesContainer.IsPlatePresent(plateIndex))
            {
                PlateSequencer originalPlate = _platesContainer.GetPlate(plateIndex);
                NotifyPlateRemovedAndUnsubscribe(originalPlate, false);
                _platesContainer.RemovePlate(plateIndex);
            }

            // assign valid ones
            _platesContainer.SetPlate(plateIndex, plate);

            return plate;
        }

        private void HandleDrawerTaskStateChange(DrawerTask task)
        {
            // Drawer: If we are moving all drawers, if one fails, no need to ask others for plates
            if (task != null && task.State == TaskState.Done && task.Type == DrawerTaskType.ExtendDrawer)
            {
                // Find the plates that are detected but not associated with any testplate ID.
                for (int i = 0; i < _drawerStates[task.DrawerID].SlotCount; ++i)
                {
                    int absolutePlateIndex = GetPlateIndex(task.DrawerID, i);
                    if (_operator.GetPlateBarcode(task.DrawerID, i) == null
                        && _platesContainer.IsPlatePresent(absolutePlateIndex))
                    {
                        PlateSequencer plate = _platesContainer.GetPlate(absolutePlateIndex);
                        _platesContainer.RemovePlate(absolutePlateIndex);
                        NotifyPlateRemovedAndUnsubscribe(plate);
                    }
                }
            }
        }

        private void HandleScanBarcodeTaskStateChange(ScanBarcodeTask task)
        {
            // Verify all drawers are known
            if (_operator.InvalidPlatePosition != null)
            {
                _logger.LogDebug($"Invalid plate position: {_operator.InvalidPlatePosition}. Handle scan barcodes skipped.");
                return;
            }

            // Termated scans are handled like Done ones.
            if (task.State != TaskState.Done && task.State != TaskState.Termated)
            {
                _logger.LogDebug($"Wrong state of scan barcode task: {task.State}. Handle scan barcodes skipped.");
                return;
            }

            _logger.LogDebug(JsonConvert.SerializeObject(task));

            IDrawerState drawer = _drawerStates[task.DrawerID];
            // Removals wait until all slots are handled, because a later slot may show the plate
            // moved there (CASE 7), which takes it off this list.
            var pendingRemovedPlates = new List<PlateSequencer>();
            for (int platePosition = 0; platePosition < drawer.SlotCount; ++platePosition)
            {
                PlateSequencer? newPlate = null;

                ScanBarcodeResult? result = task.Result.Find(x => x.DrawerSlot == platePosition);

                int absolutePlateIndex = GetPlateIndex(task.DrawerID, platePosition);
                PlateSequencer? currentPlate = _platesContainer.GetPlate(absolutePlateIndex);

                PlatePositionAtDrawer platePositionAtDrawer = new PlatePositionAtDrawer(drawer, platePosition);

                // After error clearing, every occupied slot's plate is reported removed and
                // unsubscribed but stays in the container. CASE 6A then replaces it when its
                // barcode is scanned again.
                if (task.AfterErrorClearing && currentPlate != null)
                {
                    NotifyPlateRemovedAndUnsubscribe(currentPlate, true);
                }

                if (result == null)
                {
                    if (task.ErrorCode != ServiceResponseCode.None)
                    {
                        // No barcode scan result is found. However, an error code is set when running the "scan task".

                        // CASE 2: Operator completed with an error (e.g. destroy lock) while processing drawers slot.
                        // The result is not contains scan barcode task drawer item, so WE CANNOT find the barcode value. However, what if there is a plate?
                        // The plate index in the _plates array are absolute values, not the drawer/slot value. What about the plate which has been already processed in the other task command?
                        if (task.PlatesPresence[platePosition])
                        {
                            _logger.LogInfo($"[CASE 2: {platePositionAtDrawer.GetTargetName()}] Not scanned, barcode scan global error code indicates error, plate is exist");
                            newPlate = HandleFailedScanBarcode(null, task.ErrorCode, absolutePlateIndex, platePositionAtDrawer);
                        }
                    }
                    else if (currentPlate != null && currentPlate.IsNotRunning())
                    {
                        // CASE 1: No plate is detected at that slot. A plate that is not running is removed once all slots are handled.
                        pendingRemovedPlates.Add(currentPlate);
                    }

                    if (currentPlate != null && currentPlate.ErrorStatus == ServiceResponseCode.PlateDroppedInside)
                    {
                        _logger.LogInfo($"[CASE 1A: {platePositionAtDrawer.GetTargetName()}] Plate dropped inside instrument. Remove plate info.");
                        _platesContainer.RemovePlate(absolutePlateIndex);
                        NotifyPlateRemovedAndUnsubscribe(currentPlate);
                    }

                    _logger.LogInfo($"[CASE 1: {platePositionAtDrawer.GetTargetName()}] Do nothing on undetected plate");
                }
                else if (result.ErrorCode == ServiceResponseCode.None)
                {
                    // Handle the scenario where the scanned barcode is already registered in a different slot.
                    // NOTE This block is tested manually on Dev
                    PlateSequencer barcodesDuplicate = FindPlate(result.Barcode);
                    // FindPlate matches the barcode across all slots, so a hit other than the
                    // current plate means the plate moved.
                    if (barcodesDuplicate != null && barcodesDuplicate != currentPlate)
                    {
                        _logger.LogInfo($"[CASE 7: {platePositionAtDrawer.GetTargetName()}] Barcode ({result.Barcode}) already registered in other slot ({barcodesDuplicate.InitialPosition}) " +
                            $"than its currently in (drawer:{task.DrawerID},slot:{platePosition}), re-notify plate.");
                        if (currentPlate != null)
                        {
                            _platesContainer.RemovePlate(absolutePlateIndex);
                            NotifyPlateRemovedAndUnsubscribe(currentPlate, platePositionChangedOnly: true);
                        }

                        // Notify about removed plate first and the notify about added
                        int index = GetPlateIndex(barcodesDuplicate.InitialPosition.Module.ID, barcodesDuplicate.InitialPosition.DrawerSlot);
                        // The duplicate's old slot comes from its InitialPosition.
                        _platesContainer.RemovePlate(index);
                        NotifyPlateRemovedAndUnsubscribe(barcodesDuplicate, platePositionChangedOnly: true);

                        pendingRemovedPlates.Remove(barcodesDuplicate); // Remained postponed plates should not fire PlateRemoved twise

                        // This can happen when, e.g., dropping a plate using expert tools while env agitation is running
                        // Old plate info is removed from the system which causes the agitator module to abort with error ServiceResponseCode.TecModuleLockInfoNotFound or ServiceResponseCode.TecModuleLockInfoLockIdentifierNotFound
                        // Then the plate is inserted to another slot.
                        // If both are left as is, there will be 2 "modules" with same barcode - expert tools will be limited and the operator might not handle it correctly (waiting state takes forever)
                    }
                    else if (currentPlate != null && !result.Barcode.Equals(currentPlate.PlateInfo.Barcode))
                    {
                        // Identify the barcode change and notify new detected plate.
                        _logger.LogInfo($"[CASE 4: {platePositionAtDrawer.GetTargetName()}] New plate detected at {platePositionAtDrawer}, remove old plate ({currentPlate.PlateInfo.Barcode}).");
                        _platesContainer.RemovePlate(absolutePlateIndex);
                        // A barcode that also shows up elsewhere in this scan was moved, not taken
                        // out.
                        bool platePositionChangedOnly = task.Result.Any(x => x.Barcode == currentPlate.PlateInfo.Barcode);

                        NotifyPlateRemovedAndUnsubscribe(currentPlate, platePositionChangedOnly);
                    }
                    else if (currentPlate != null && result.Barcode.Equals(currentPlate.PlateInfo.Barcode)
                        && currentPlate.ExecutionState is PlateState.Idle or PlateState.Completed or PlateState.Aborted or PlateState.Faulted or PlateState.Waiting or PlateState.Error)
                    {
                        _logger.LogInfo($"[CASE 6: {platePositionAtDrawer.GetTargetName()}] Plate is idle and has same barcode {currentPlate.PlateInfo.Barcode} as before, " +
                                      $"reload plate info and revalidate plate task.");
                        // Cleared before the checks below so an old error does not outlive the
                        // rescan.
                        currentPlate.ErrorStatus = ServiceResponseCode.None;
                        if (currentPlate != null && currentPlate.IsUnsubscribed)
                        {
                            _logger.LogWarn($"[CASE 6A: {platePositionAtDrawer.GetTargetName()}] Plate has been unsubscribed. Resubscribing it.");
                            var microplateReference = _microplateReferenceRepository.GetFirstOrNull(result.Barcode);
                            // The replacement is built from barcode, reference and position only.
                            // The old sequencer's tasks are not carried over.
                            currentPlate = CreatePlateAndSubscribe(result.Barcode, microplateReference, ServiceResponseCode.None, platePositionAtDrawer);
                            _platesContainer.SetPlate(absolutePlateIndex, currentPlate);
                        }

                        TryUpdateMicroplateReference(result.Barcode);
                        ValidatePlateDefinitionAndExpiry(result.Barcode);
                        // Without notification the event still fires, so the priority handling in
                        // PlateSequencer_PlateStateChanged still runs. An already Idle plate
                        // raises nothing.
                        currentPlate.ChangePlateState(PlateState.Idle, withNotification: false);

                        ReloadPlateInfo?.Invoke(this, currentPlate);
                        // ReloadPlateInfo handlers run synchronously, so this reads whatever
                        // status they set.
                        switch (currentPlate.ErrorStatus)
                        {
                            case ServiceResponseCode.PlateNotFoundInSuite:
                                _logger.LogInfo($"[CASE 6B: {platePositionAtDrawer.GetTargetName()}] Plate {result.Barcode} cannot be found in Suite.");

                                _platesContainer.RemovePlate(absolutePlateIndex);
                                NotifyPlateRemovedAndUnsubscribe(currentPlate);
                                break;
                            case ServiceResponseCode.SuiteConnectionProblem:
                                _logger.LogWarn($"[CASE 6C: {platePositionAtDrawer.GetTargetName()} Cannot update plate {currentPlate.PlateInfo.Barcode} because there is problem with connection.");
                                break;
                        }
                    }
                    else if (currentPlate != null && result.Barcode.Equals(currentPlate.PlateInfo.Barcode) && currentPlate.ErrorStatus == ServiceResponseCode.LockingPlateFailed)
                    {
                        _logger.LogInfo($"[CASE 8: {platePositionAtDrawer.GetTargetName()}] Previous plate lock operation failed, need to try to lock and load plate info from Suite.");
                        ReloadPlateInfo?.Invoke(this, currentPlate);
                    }

                    // Also reached after CASE 7, 4 or 6B took the slot's plate out; the slot then
                    // gets a new sequencer here.
                    if (!_platesContainer.IsPlatePresent(absolutePlateIndex))
                    {
                        // CASE 5: Just a new plate detected. No matter what state previously was there! Create new plate sequencer.
                        _logger.LogInfo($"[CASE 5: {platePositionAtDrawer.GetTargetName()}] Create new plate at {platePositionAtDrawer}, {result.Barcode}.");

                        IMicroplateReference? microplateReference = _microplateReferenceRepository.GetFirstOrNull(result.Barcode);
                        newPlate = CreatePlateAndSubscribe(result.Barcode, microplateReference, ServiceResponseCode.None, platePositionAtDrawer);
                        _platesContainer.SetPlate(absolutePlateIndex, newPlate);
                        // Runs after SetPlate, since validation finds the plate by barcode in the
                        // container.
                        ValidatePlateDefinitionAndExpiry(result.Barcode);
                    }
                }
                else
                {
                    // The barcode scan failed. Invalidating the previously created plateSequencer reference will create a new plateSequencer for this slot.
                    _logger.LogInfo($"[CASE 3: {platePositionAtDrawer.GetTargetName()}] Barcode scan fail, create plate with empty barcode. Error code indicates scan fail");

                    newPlate = HandleFailedScanBarcode(result.Barcode, result.ErrorCode, absolutePlateIndex, platePositionAtDrawer);
                }

                if (newPlate != null)
                {
                    // Calibration plates raise CalibrationPlateAdded instead of PlateAdded.
                    if (IsCalibrationPlate(newPlate))
                    {
                        _logger.LogInfo($"[{platePositionAtDrawer.GetTargetName()}] Calibration plate detected at {newPlate.InitialPosition} ({newPlate.PlateInfo.MicroplateReference.PlateType}).");
                        CalibrationPlateAdded?.Invoke(this, newPlate);
                    }
                    else
                    {
                        _logger.LogInfo($"[{platePositionAtDrawer.GetTargetName()}] Notify about new plate: {newPlate?.PlateInfo?.Barcode}.");
                        PlateAdded?.Invoke(this, newPlate);
                    }
                }
            }

            foreach (var itemToNotify in pendingRemovedPlates)
            {
                NotifyPlateRemovedAndUnsubscribe(itemToNotify);
            }
        }

        private void HandleTaskWithPlateStateChange(TaskWithPlateBase task)
        {
            PlateSequencer plateSequencer = FindPlate(task.PlateInfo.Barcode);
            if (plateSequencer != null)
            {
                // A completed plate is no longer told about its tasks, but the run step message
                // below is still published.
                if (!plateSequencer.ExecutionState.IsCompleted())
                {
                    //plate is not completed, we can post messages related to them
                    plateSequencer.NotifyTaskStateChanged(task);
                }
                NotifyRunStepChanged(task, plateSequencer);
            }

            // Only finished task states feed the operator. Feeding happens even when no plate
            // matched.
            switch (task.State)
            {
                // Start new task if the current one has completed
                case TaskState.Done:
                case TaskState.Faulted:
                case TaskState.Aborted:
                case TaskState.AbortFailed:
                case TaskState.FinishedAfterAbortDuringTransport:
                case TaskState.PartiallyProcessed:
                case TaskState.Termated:
                case TaskState.Warning:
                case TaskState.Postponed: // Should not be here, but anyway
                    TryFeedOperatorWithNextTasks();
                    break;

                // "Waiting" state won't notify the operator.
                // This will happens when current task done before the next task is ready:
                // - drawer open while validating traypack
                // - user respond a confirmation dialog
                // No need to react for InProgress.
            }
        }

        private void NotifyRunStepChanged(TaskWithPlateBase task, PlateSequencer plateSequencer)
        {
            // run steps can be fired only for progressive tasks
            if (task is not ProgressiveTaskBase progressiveTask)
            {
                return;
            }

            var runStepStateChanged = new RunStepStateChangedData(
                plateSequencer,
                plateSequencer.GetRunStep(progressiveTask));

            // Waited on synchronously while the caller holds ModulesLock.
            _messageBus.PublishAsync(new RunStepStateChangedMessage<RunStepStateChangedData>(runStepStateChanged)).GetAwaiter().GetResult();
        }

        private bool IsCalibrationPlate(PlateSequencer plateSequencer)
        {
            // A plate without a reference checks a null plate type.
            return _calibrationPlateTypes.ContainsValue(plateSequencer?.PlateInfo.MicroplateReference?.PlateType);
        }

        private void NotifyPlateRemovedAndUnsubscribe(PlateSequencer plateSequencer, bool platePositionChangedOnly = false)
        {
            _logger.LogDebug($"Plate {plateSequencer.PlateInfo.Barcode} was removed from instrument. Position change only: {platePositionChangedOnly}.");
            // Detached first, so state changes caused by the abort below no longer reach this
            // class.
            plateSequencer.PlateStateChanged -= PlateSequencer_PlateStateChanged;

            // In order to not keep the automatic plate sealer busy indefinitely, move the plate to the lowest priority when it is dropped inside the incubator/agitator which is at inside deck at the same time
            if (plateSequencer.IsRunning())
            {
                // Done before PlateRemoved is raised, so its handlers see the lowered priority.
                DecreasePlatePriority(plateSequencer);
                RunningPlateRemovedFromDrawer?.Invoke(this, plateSequencer);
            }

            PlateRemoved?.Invoke(this, new PlateRemovedEventArgs(plateSequencer, platePositionChangedOnly));

            string currentBarcode = plateSequencer.PlateInfo.Barcode;
            if (!string.IsNullOrEmpty(currentBarcode) && plateSequencer.IsRunning()) // Only if it is running
            {
                // Not awaited. The plate's own state is not changed here.
                _operator.AbortPlateAsync(plateSequencer.PlateInfo.Barcode);
            }
        }

        private void Operator_TaskStateChanged(object sender, TaskStateChangedEventArgs args)
        {
            _logger.LogDebug($"{args.Task}");
            // Every task report from the operator is handled under ModulesLock.
            using (var _ = _hardwareInfo.ModulesLock.Lock())
            {
                _logger.LogDebug($"{args.Task},entering lock");

                switch (args.Task)
                {
                    case DrawerTask task:
                        HandleDrawerTaskStateChange(task);
                        break;

                    case ScanBarcodeTask task:
                        HandleScanBarcodeTaskStateChange(task);
                        break;

                    case TaskWithPlateBase task:
                        HandleTaskWithPlateStateChange(task);
                        break;

                    case SafePositionTask:
                        // Any state report of a safe position task checks whether postponed plates
                        // can resume.
                        HandlePostponedPlates();
                        break;
                }
            }

            _logger.LogDebug($"{args.Task},exiting lock");
        }

        private void PlateSequencer_PlateStateChanged(object sender, PlateStateChangedEventArgs e)
        {
            using (var _ = _hardwareInfo.ModulesLock.Lock())
            {
                PlateState plateState = e.Plate.ExecutionState;

                // To prevent a plate that has already completed a protocol or aborted from impacting operator commands (e.g., move plate, store plate, etc.), move it to the lowest priority
                if (plateState.IsCompleted() || plateState == PlateState.Idle)
                {
                    // Completed and Idle plates sink behind running plates with consecutive
                    // priorities.
                    DecreasePlatePriority(e.Plate);
                }
            }

            // Raised again after the lock is released.
            PlateStateChanged?.Invoke(this, e);
        }

        private void SwapPriority(IPlate p1, IPlate p2)
        {
            _logger.LogInfo($"Old: {p1.PlateInfo.Barcode} => {p1.PlateInfo.Priority}, {p2.PlateInfo.Barcode} => {p2.PlateInfo.Priority}");
            int firstPriority = p1.PlateInfo.Priority;
            int secondPriority = p2.PlateInfo.Priority;

            p1.ModifyPriority(secondPriority);
            p2.ModifyPriority(firstPriority);

            _logger.LogInfo($"New: {p1.PlateInfo.Barcode} => {p1.PlateInfo.Priority}, {p2.PlateInfo.Barcode} => {p2.PlateInfo.Priority}");
        }

        private void TryUpdateMicroplateReference(string barcode)
        {
            if (barcode == null)
            {
                return;
            }

            IMicroplateReference? microplateReferenceFreshReference = _microplateReferenceRepository.GetFirstOrNull(barcode);
            PlateSequencer plateSequencer = FindPlate(barcode);

            // A reference is only replaced while IsValidToUpdateMicroPlate holds, e.g. not while
            // the plate runs or has a task handed out.
            if (microplateReferenceFreshReference == null || !plateSequencer.IsValidToUpdateMicroPlate())
            {
                return;
            }

            if (plateSequencer.PlateInfo.MicroplateReference == null)
            {
                plateSequencer.SetMicroplateReference(microplateReferenceFreshReference);
                return;
            }

            // Interface-typed operands compare by reference, so a freshly loaded equal object
            // still replaces the current one.
            if (plateSequencer.PlateInfo.MicroplateReference != microplateReferenceFreshReference)
            {
                plateSequencer.SetMicroplateReference(microplateReferenceFreshReference);
            }
        }

        private ServiceResponseCode ValidatePlateDefinitionAndExpiry(string barcode)
        {
            IMicroplateReference? microplateReference = _microplateReferenceRepository.GetFirstOrNull(barcode);
            PlateSequencer plateSequencer = FindPlate(barcode);

            // Checks run in order: duplicate definitions, then a missing definition, then expiry.
            // A passing check leaves ErrorStatus as it was, so the return may carry an older code.
            if (_microplateReferenceRepository.HasMultiplePlateDefinition(barcode))
            {
                plateSequencer.ErrorStatus = ServiceResponseCode.DuplicatePlateDefinitions;
            }
            else if (microplateReference == null)
            {
                plateSequencer.ErrorStatus = ServiceResponseCode.NotFoundPlateDefinition;
            }
            else
            {
                // Missing expiry data is only logged.
                if (plateSequencer.Metadata?.Expiration?.ExpiryDate is null)
                {
                    _logger.LogWarn($"Plate {plateSequencer.PlateInfo.Barcode} does not have expiration data");
                }
                else if (plateSequencer.Metadata.Expiration.ExpiryDate < DateTime.Now && !IsCalibrationPlate(plateSequencer))
                {
                    // When calibration plate expires, stops plate from being added to tasksequencer but its barcode is still scanned for existing palte from now on.
                    // Contradictory to when plate is in tasksequencer operations will succeed but at least its guaranteed to be in operator before doing something.
                    // Exception is abort where tasksequencer and operator state is not linked?
                    plateSequencer.ErrorStatus = ServiceResponseCode.InvalidExpirationDate;
                    _logger.LogWarn($"Plate {plateSequencer.PlateInfo.Barcode} has expired at {plateSequencer.Metadata.Expiration.ExpiryDate.Value:yyyy-MM-dd}");
                }
            }

            return plateSequencer.ErrorStatus;
        }

        private void AbortPlateSequencer(PlateSequencer plateSequencer, int newPriority)
        {
            using var _ = _hardwareInfo.ModulesLock.Lock();

            // A plate that CanAbort rejects is left untouched: no operator abort and no audit
            // entry.
            if (!plateSequencer.ExecutionState.CanAbort())
            {
                return;
            }

            // The plate's own state changes before the operator is told.
            plateSequencer.AbortPlate(newPriority);

            // Note: It doesn't making sense to wait in Task.CompletedTask and 10 minutes timeouts, just fire it in the background
            _operator.AbortPlateAsync(plateSequencer.PlateInfo.Barcode);

            _auditTrailService.AuditExperimentCanceled(plateSequencer.PlateInfo.Uuid, DateTimeOffset.UtcNow);
            // Lets an aborting plate hand out its return task, since CanDequeueTask allows that
            // past an Idle task.
            TryFeedOperatorWithNextTasks();
        }

        private ServiceResponseCode ModifyPriority(string plateBarcode, int direction)
        {
            // Takes the static lock rather than ModulesLock; RaisePlatePriorityChanged takes
            // ModulesLock inside.
            lock (_sync)
            {
                PlateSequencer p = _platesContainer.FindPlateByBarcode(plateBarcode);

                // Only Ready plates swap, and only with other Ready plates.
                if (p.ExecutionState != PlateState.Ready)
                {
                    return ServiceResponseCode.ChangingPriorityOfNotInIdleState;
                }

                // Offset from the priority of plate "p" to the priority of the plate to swap with
                int offset = direction;

                PlateSequencer p2;
                // Searches outward past gaps. With 8 slots, offsets 1 to 7 in the given direction
                // are tried; e.g. a plate at 2 moving up checks 1, 0, -1 and so on.
                do
                {
                   int p2Priority = p.PlateInfo.Priority + offset;
                   p2 = _platesContainer.EnumerateSlotsWithPlates().FirstOrDefault(x => x.PlateInfo.Priority == p2Priority && x.ExecutionState == PlateState.Ready); // If there is no plate on higher priority, p2 will be null
                   offset = offset + direction;
                }
                while (p2 == null && Math.Abs(offset) < _platesContainer.SlotCount);

                if (p2 == null)
                {
                    return ServiceResponseCode.NoPlateToSwapPriorityWith;
                }

                SwapPriority(p, p2);

                RaisePlatePriorityChanged();

                return ServiceResponseCode.None;
            }
        }

        private void RaisePlatePriorityChanged()
        {
            using var _ = _hardwareInfo.ModulesLock.Lock();
            IEnumerable<PlatePriorityChangedArg> newPriorities = _platesContainer.EnumerateSlotsWithPlates().Select(x => new PlatePriorityChangedArg
            {
                DrawerId = x.InitialPosition.Module.ID,
                SlotId = x.InitialPosition.DrawerSlot,
                NewPriority = x.PlateInfo.Priority
            });

            PlatePriorityChanged?.Invoke(this, new PlatePriorityChangedEventArgs(newPriorities));
        }

        private void SetPriorityToLast(string plateBarcode)
        {
            PlateSequencer plateSequencer = _platesContainer.FindPlateByBarcode(plateBarcode);
            // Null when the plate is not found, and then nothing changes.
            int? currentPriority = plateSequencer?.PlateInfo.Priority;
            if (currentPriority == null)
            {
                return;
            }

            // Moves only past running plates with consecutive priorities, so a gap stops it short
            // of last.
            DecreasePlatePriority(plateSequencer);

            _logger.LogInfo($"Set priority to last for plate {plateSequencer?.PlateInfo.Barcode}. Current: {currentPriority} Changed: {plateSequencer?.PlateInfo.Priority}");
        }

        private void ClearExclusionsWhenNecessary()
        {
            // Exclusions stay in place while any plate runs.
            if (!_platesContainer.EnumerateSlotsWithPlates().Any(c => c.IsRunning()))
            {
                _hardwareInfo.ClearExclusions();
            }
        }

        private string GetRunningPlatesString()
        {
            // Used for logging only.
            var plates = _platesContainer.EnumerateRunningPlatesByPriority();
            var runningPlatesString = new StringBuilder();
            plates
                .Select(c => $"[B]: {c.PlateInfo.Barcode} :: Postponed: {c.Postponed} :: SubsequentState: {c.SubsequentContext.ToString()} :: HasBeenStarted: {c.IsProcessingStarted}")
                .ToList()
                .ForEach(c => runningPlatesString.AppendLine(c));

            return runningPlatesString.ToString();
        }
    }
}
