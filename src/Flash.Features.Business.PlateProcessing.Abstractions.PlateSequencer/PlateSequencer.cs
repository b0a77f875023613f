/*
 * Tracks one microplate's queue of tasks and its execution state. SetTasks loads run-step/task
 * pairs while the plate is idle and appends a return-to-drawer move as the last task. RunPlate
 * then moves the plate from Idle to Queued, and TryDequeueNextTask hands out tasks from the front,
 * waiting until the previous one has finished. NotifyTaskStateChanged feeds task updates back: the
 * first progressive task reporting Pending or Running moves Queued to Running, error states move
 * to Failed, and the return task's outcome picks the final state. The _tasks list,
 * _prevDequeuedTask and ExecutionState are the shared state, and the abort, dequeue and notify
 * paths take the _sync lock.
 */
using Flash.DataModel.Microplate;
using Flash.DataModel.Plates;
using Flash.DataModel.RunSteps;
using Flash.DataModel.Tasks;
using Flash.Common.ServiceResponse;
using Flash.DataModel.EventArguments;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.PlateProcessing.Abstractions.PlateSequencer;

public sealed class PlateSequencer : IPlate
{
    public event EventHandler<PlateStateChangedEventArgs> PlateStateChanged;

    /// <summary>
    /// Null until SetTasks runs; SetError and IsValidToUpdateMicroPlate allow for that, while
    /// GetRunStep and GetTask expect it to be set.
    /// </summary>
    private List<RunStepTaskPair> _runStepTaskPairs;

    /// <summary>
    /// Pending tasks, with index 0 next to be dequeued; after SetTasks with at least one pair, the
    /// last entry is the return-to-drawer task.
    /// </summary>
    private readonly List<TaskWithPlateBase> _tasks = new List<TaskWithPlateBase>();
    private readonly PlateInfo _plateInfo;
    /// <summary>
    /// Guards abort, dequeue, task notifications and the state queries. It is taken again by nested
    /// calls such as IsRunning inside TryDequeueNextTask, which works because C# locks are
    /// reentrant on the same thread.
    /// </summary>
    private readonly object _sync = new object();

    /// <summary>
    /// The task most recently handed out by TryDequeueNextTask. Its state gates the next dequeue,
    /// and AbortPlate or RestorePreviousTask can put it back at the front of the queue.
    /// </summary>
    private TaskWithPlateBase _prevDequeuedTask;
    private readonly ICSWLogger _logger;

    public PlateState ExecutionState { get; private set; } = PlateState.Idle;

    public IList<RunStepBase> RunSteps { get; } = new List<RunStepBase>();

    public SubsequentContext SubsequentContext { get; set; } = SubsequentContext.None;

    public PlateSequencer(string barcode, IMicroplateReference microplateReference, ServiceResponseCode errorStatus,
        PlatePositionAtDrawer initialPosition, ICSWLogger logger)
    {
        _logger = logger;
        _plateInfo = new PlateInfo(barcode, microplateReference, _tasks, initialPosition);
        ErrorStatus = errorStatus;
        InitialPosition = initialPosition;
        Metadata = new MicroplateMetadata(barcode);
    }

    public PlatePositionAtDrawer InitialPosition { get; }

    public string RunBy { get; private set; }

    public bool IsProcessingStarted { get; private set; }

    public MicroplateMetadata Metadata { get; }

    public IMicroplateReference MicroplateReference => _plateInfo.MicroplateReference;

    public ServiceResponseCode ErrorStatus { get; set; }

    /// <summary>
    /// Original total run time.
    /// </summary>
    public int TotalTimeMillis { get; set; }

    /// <summary>
    /// Elapsed time from start to latest current time.
    /// </summary>
    public int PlateElapsedTime { get; set; }

    public bool Postponed { get; private set; }

    /// <summary>
    /// Clamped at zero: with TotalTimeMillis 5000 and PlateElapsedTime 6000 the difference is
    /// -1000, so 0 is returned.
    /// </summary>
    public int PlateRemainTime
    {
        get
        {
            var time = TotalTimeMillis - PlateElapsedTime;
            return time > 0 ? time : 0;
        }
    }

    public IPlateInfo PlateInfo => _plateInfo;

    public override string ToString()
    {
        return $"{ExecutionState} :: Priority={PlateInfo.Priority} Err={ErrorStatus}";
    }

    /// <summary>
    /// True when no handler is attached to PlateStateChanged, whether the event is null or has an
    /// empty invocation list.
    /// </summary>
    public bool IsUnsubscribed => PlateStateChanged == null || PlateStateChanged.GetInvocationList().Length == 0;

    /// <summary>
    /// Running plates go to Aborting and keep only their last task, the return task, so the plate
    /// still goes back to the drawer. Queued plates return to Idle. In any other state the call
    /// does nothing.
    /// </summary>
    public void AbortPlate(int returnPriority)
    {
        lock (_sync)
        {
            if (ExecutionState == PlateState.Running)
            {
                ChangePlateState(PlateState.Aborting);

                RemoveAllTaskExceptReturnTask();

                // -1 keeps the current priority and RunBy; any other value replaces the priority
                // and clears RunBy.
                if (returnPriority != -1)
                {
                    RunBy = null; // need to clear the RunBy meaning that the plate is not set to run by scheduler.
                    ModifyPriority(returnPriority);
                }
            }
            else if (ExecutionState == PlateState.Queued)
            {
                // The task already handed out while the plate was queued goes back to the front,
                // so a later run starts from it again.
                if (_prevDequeuedTask is not null)
                {
                    _tasks.Insert(0, _prevDequeuedTask);
                }
                _prevDequeuedTask = null;

                ChangePlateState(PlateState.Idle);
            }
        }
    }

    /// <summary>
    /// Change the plate state. 
    /// </summary>
    /// <param name="state"></param>
    /// <param name="withNotification">
    /// true : The raised PlateStateChanged event asks everyone who subscribed to it to notify the change.
    /// false : The event is still raised with the updated state, but with the notification flag turned off. 
    /// </param>
    public void ChangePlateState(PlateState state, bool withNotification = true)
    {
        // Setting the same state again returns early, so no event is raised.
        if (ExecutionState == state)
            return;

        _logger.LogDebug($"{_plateInfo.Barcode}, Changed from {ExecutionState} to {state}");
        ExecutionState = state;
        // When called from AbortPlate or NotifyTaskStateChanged, handlers run while _sync is held.
        PlateStateChanged?.Invoke(this, new PlateStateChangedEventArgs(this, withNotification));
    }

    /// <summary>
    /// Postponed makes TryDequeueNextTask return null until RestorePlate clears it; RunPlate and a
    /// finished return task both call RestorePlate. Unless withoutResetTask is true, the last
    /// dequeued task is also put back.
    /// </summary>
    public void PostponePlate(bool withoutResetTask = false)
    {
        _logger.LogInfo($"[SUBSEQUENT] Postponing plate: {_plateInfo.Barcode}");
        Postponed = true;
        if (!withoutResetTask)
        {
            RestorePreviousTask();
        }
    }

    public void RestorePlate()
    {
        Postponed = false;
        SubsequentContext = SubsequentContext.None;
    }

    public void RestorePreviousTask()
    {
        // The task is put back only if it is not completed by IsCompleted's rule, or if it is
        // marked MustBeRedone.
        if (
            _prevDequeuedTask is not null &&
            (!_prevDequeuedTask.State.IsCompleted() ||
             _prevDequeuedTask.State == TaskState.MustBeRedone)
        )
        {
            _logger.LogInfo($"[SUBSEQUENT] Restoring previous task={_prevDequeuedTask?.Name ?? "n/a"} for plate: {_plateInfo.Barcode}");
            ResetTask(_prevDequeuedTask);
            _prevDequeuedTask = null;
        }
    }

    /// <summary>
    /// Postponement is cleared even when the run is refused. Example: an Idle plate with Uuid set,
    /// ErrorStatus MPErrorPlateNotInDefinedSlotX and loaded tasks gets the given priority, becomes
    /// Queued, and the call returns true. If any of the four checks fails, the method returns false
    /// and nothing else changes.
    /// </summary>
    public bool RunPlate(int runPriority, string runBy)
    {
        RestorePlate();

        var isIdle = ExecutionState == PlateState.Idle;
        var isDataPlateAvailable = !string.IsNullOrEmpty(_plateInfo.Uuid);
        var hasValidError = ErrorStatus is ServiceResponseCode.Success or ServiceResponseCode.MPErrorPlateNotInDefinedSlotX;
        var anyTask = _tasks.Any();

        if (isIdle && isDataPlateAvailable && hasValidError && anyTask)
        {
            // IsProcessingStarted becomes true again only when a progressive task reports Pending
            // or Running while the plate is Queued.
            IsProcessingStarted = false;
            RunBy = runBy;
            _plateInfo.RunSequenceBy = RunBy;

            ModifyPriority(runPriority);
            ChangePlateState(PlateState.Queued);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Mencoba dequeue task berikutnya dari plate. 
    /// </summary>
    /// <returns>
    /// Task berikutnya yang sudah di deque, namun jika 
    /// task tidak berjalan; tidak berada dalam keadaan ( <see cref="IsRunning()"/> is true)
    /// other wise yang akan di kembalikan adalah null.
    /// 
    /// Untuk task selanjutnya dapat dilihat dari <see cref="TryPeekNextTask"/>
    /// </returns>
    public TaskWithPlateBase TryDequeueNextTask()
    {
        lock (_sync)
        {
            // Null means nothing can be handed out right now; the caller can retry after later
            // state changes.
            if (!IsRunning() || !_tasks.Any() || Postponed)
            {
                return null;
            }

            var canDeque = CanDequeueTask();

            if (!canDeque)
            {
                return null;
            }

            // Tasks are taken strictly from the front, in the order SetTasks added them.
            var nextTask = _tasks[0];
            _tasks.RemoveAt(0);
            _prevDequeuedTask = nextTask;

            _logger.LogDebug($"{_plateInfo.Barcode}, Dequeued : {nextTask}");
            return nextTask;
        }
    }

    public TaskWithPlateBase TryPeekNextTask()
    {
        return _tasks.FirstOrDefault();
    }

    /// <summary>
    /// First throws InvalidOperationException when no return-to-drawer task is still queued, for
    /// example before SetTasks or after that task has been dequeued.
    /// </summary>
    public TaskWithPlateBase GetReturnTask()
    {
        return _tasks.First(c => c is MovePlateTask { Type: ReturnTaskType.ReturnPlateToDrawer });
    }

    /// <summary>
    /// Menentukan apakah task berikutnya bisa di dequeue berdasarkan state
    /// task yang sebelumnya di dequeue.
    ///
    /// <para>
    /// Jika task sebelumnya masih dalam Idle state, hal ini hanya akan di perbolehkan jika 
    /// plate dalam keadaan aborting (returning) saja.
    /// </para>
    /// </summary>
    /// <returns>
    /// true jika sebuah task bisa dee-que.
    /// </returns>
    private bool CanDequeueTask()
    {
        // Any previous-task state not listed below, such as Pending or Running, leaves this false.
        // This holds back a new task while the last one is still in progress.
        var canDeque = false; 

        if (_prevDequeuedTask is null)
        {
            canDeque = true; 
        }
        else
        {
            switch (_prevDequeuedTask.State)
            {
                case TaskState.Completed:
                case TaskState.Warning:
                case TaskState.CompletedWithPendingError:
                case TaskState.CompletedDueError:
                case TaskState.MustBeRedone:
                case TaskState.Timeout:
                case TaskState.Aborted:
                case TaskState.AbortFailed:
                case TaskState.FinishedAfterAbortDuringTransport:
                case TaskState.PartiallyProcessed:
                    canDeque = true;
                    break;

                // While Aborting, the remaining tasks were dropped, and a previous task may never
                // leave Idle. Allowing this case lets the return task go out.
                case TaskState.Idle:
                    if (ExecutionState == PlateState.Aborting)
                    {
                        canDeque = true;
                    }

                    break;

            }
        }

        return canDeque;
    }

    public RunStepBase GetRunStep(ProgressiveTaskBase task)
    {
        // The task must belong to a pair loaded through SetTasks; otherwise Find returns null and
        // reading RunStep throws.
        return _runStepTaskPairs.Find(x => x.Task == task).RunStep;
    }

    public ProgressiveTaskBase GetTask(RunStepBase runStep)
    {
        // Same precondition as GetRunStep, in the other direction: the run step must belong to a
        // loaded pair.
        return _runStepTaskPairs.Find(x => x.RunStep == runStep).Task;
    }

    public bool IsRunning()
    {
        lock (_sync)
        {
            return ExecutionState.IsRunning(); 
        }
    }

    public bool IsCompleted()
    {
        lock (_sync)
        {
            return ExecutionState.IsCompleted(); 
        }
    }

    public bool IsNotRunning()
    {
        lock (_sync)
        {
            return ExecutionState.IsNotRunning(); 
        }
    }

    /// <summary>
    /// Allowed only when the plate is not running and no task is out. In addition, either no pairs
    /// are loaded, or a pair whose task has RunStepIndex 0 is still present.
    /// </summary>
    public bool IsValidToUpdateMicroPlate()
    {
        if (IsRunning()) return false;
        if (_prevDequeuedTask is not null) return false;
        return
            _runStepTaskPairs is null ||
            _runStepTaskPairs.Find(x => x.Task.RunStepIndex == 0) is not null;
    }

    public void SetMicroplateReference(IMicroplateReference microplateReference)
    {
        _plateInfo.MicroplateReference = microplateReference;
    }

    public void ModifyPriority(int priority)
    {
        _plateInfo.Priority = priority;
    }

    /// <summary>
    /// Under the lock, the thermocycle iteration is copied to its run step before the update is
    /// routed by task type. Task types other than the two below are only logged.
    /// </summary>
    public void NotifyTaskStateChanged(TaskWithPlateBase task)
    {
        lock (_sync)
        {
            SyncCyclingLastState(task);
            _logger.LogDebug($"{_plateInfo.Barcode}, {task}.");

            switch (task)
            {
                case ProgressiveTaskBase ptiTask:
                    NotifyPtiTask(ptiTask);
                    break;
                case MovePlateTask returnTask:
                    NotifyReturnPlateTask(returnTask);
                    break;
            }
        }
    }

    /// <summary>
    /// Success goes back to Idle. Completed run steps are reset to Idle with their progress
    /// cleared, whatever the plate state.
    /// </summary>
    public void ResetPlateState()
    {
        if (ExecutionState == PlateState.Success)
        {
            IsProcessingStarted = false;
            ChangePlateState(PlateState.Idle);
        }

        foreach (var runStep in RunSteps)
        {
            if (runStep.Status == TaskState.Completed)
            {
                runStep.Status = TaskState.Idle;
                runStep.ResetTaskProgress();
            }
        }
    }

    /// <summary>
    /// Refused, returning false, unless Idle. Example: 3 pairs give 3 RunSteps and 4 queued tasks,
    /// the fourth being the return task. An empty list leaves the queue empty, so RunPlate will
    /// refuse to run the plate.
    /// </summary>
    public bool SetTasks(List<RunStepTaskPair> runStepTaskPairs, bool automaticSealerUsed = false)
    {
        if (ExecutionState != PlateState.Idle) return false; 

        _tasks.Clear();
        RunSteps.Clear();

        _runStepTaskPairs = runStepTaskPairs;
        // Cleared so that CanDequeueTask does not gate the new queue on a task from an earlier
        // load.
        _prevDequeuedTask = null;

        foreach (var pair in runStepTaskPairs)
        {
            _tasks.Add(pair.Task);
            RunSteps.Add(pair.RunStep);
        }

        if (_tasks.Count > 0)
        {
            //Add return plate task at the end of all tasks as the finish task.
            _tasks.Add(new MovePlateTask(PlateInfo, ReturnTaskType.ReturnPlateToDrawer, false) { IsAutomaticSealerUsed = automaticSealerUsed });
        }

        return true;
    }

    public void SetUuid(string newUuid)
    {
        _plateInfo.Uuid = newUuid;
    }

    public void SetError(ServiceResponseCode errorCode)
    {
        ErrorStatus = errorCode;
        
        // Only pair tasks still Idle are forced to CompletedDueError with the given code; started
        // tasks keep their own state.
        var idleTasks = _runStepTaskPairs?
            .Select(c => c.Task)
            .Where(c => c.State == TaskState.Idle) ?? Enumerable.Empty<ProgressiveTaskBase>();

        foreach (var c in idleTasks)
        {
            c.ErrorCode = errorCode;
            c.State = TaskState.CompletedDueError;
            c.OverrideError = true;
        }

        // After a normal SetTasks the last queued entry is the return task, which is also marked
        // with the error. With an empty queue, only the idle pair tasks are changed.
        var returnTask = _tasks.LastOrDefault();
        if (returnTask == null)
            return;
        
        returnTask.ErrorCode = errorCode;
        returnTask.State= TaskState.CompletedDueError;
        returnTask.OverrideError = true;
    }

    /// <summary>
    /// ProgressiveTaskBase a.k.a Task for the runsteps ( a.k.a user's program) send notification on it's state.
    /// </summary>
    /// <param name="task"></param>
    private void NotifyPtiTask(ProgressiveTaskBase task)
    {
        // States not listed here leave the plate unchanged.
        switch (task.State)
        {
            case TaskState.Pending:
            case TaskState.Running:
                if (ExecutionState == PlateState.Queued)
                {
                    IsProcessingStarted = true;
                    ChangePlateState(PlateState.Running);
                }

                break;
            case TaskState.Timeout:
            case TaskState.MustBeRedone:
            case TaskState.CompletedDueError:
                ErrorStatus = task.ErrorCode;
                // Keeping the last task keeps the return task, so a failed plate is still sent
                // back to the drawer.
                RemoveAllTaskExceptReturnTask();
                ChangePlateState(PlateState.Failed);
                break;
        }
    }

    private void NotifyReturnPlateTask(MovePlateTask returnTask)
    {
        //ignore other MoveP late than Return Task.
        if (returnTask.Type != ReturnTaskType.ReturnPlateToDrawer)
        {
            return;
        }

        // Idle and Pending need no action. Completed and failure states settle the plate and clear
        // postponement, and any other state throws.
        switch (returnTask.State)
        {
            case TaskState.Idle:
            case TaskState.Pending:
                return;
            case TaskState.Completed:
                MarkCompletedPlate();
                RestorePlate();
                break;
            case TaskState.MustBeRedone:
            case TaskState.CompletedDueError:
                // The first error wins: with ErrorStatus Success and a return failure code X, the
                // status becomes X; if the plate already failed with code Y, Y is kept.
                ErrorStatus = ErrorStatus == ServiceResponseCode.Success ? returnTask.ErrorCode : ErrorStatus;
                MarkReturnFail();
                RestorePlate();
                break;

            default:
                throw new PlateSequenceException($"Wrong return task state state or unhandled new state ({returnTask.State})");
        }
    }

    private void MarkCompletedPlate()
    {
        // Maps Running to Success, Aborting to Aborted and Failed to Error; any other state throws
        // PlateSequenceException.
        switch (ExecutionState)
        {
            case PlateState.Running:
                ChangePlateState(PlateState.Success);
                break;

            case PlateState.Aborting:
                ChangePlateState(PlateState.Aborted);
                break;

            case PlateState.Failed:
                ChangePlateState(PlateState.Error);
                break;

            default:
                throw new PlateSequenceException($"Wrong logic or unhandled new state ({ExecutionState})");
        }
    }

    private void MarkReturnFail()
    {
        // Aborting becomes AbortedWithPendingError and Failed becomes FailedWithPendingError;
        // states not listed throw PlateSequenceException.
        switch (ExecutionState)
        {
            case PlateState.Running:
                ChangePlateState(PlateState.Success);
                break;

            case PlateState.Aborting:
                ChangePlateState(PlateState.AbortedWithPendingError);
                break;

            case PlateState.Failed:
                ChangePlateState(PlateState.FailedWithPendingError);
                break;

            default:
                throw new PlateSequenceException($"Wrong logic or unhandled new state ({ExecutionState})");
        }
    }

    private void RemoveAllTaskExceptReturnTask()
    {
        // Removes from the front until one task remains; an empty list is left as is.
        while (_tasks.Count > 1)
        {
            _tasks.RemoveAt(0);
        }
    }

    /// <summary>
    /// Update runstep's LastIteration so subsequent plate in queue knows where to resume
    /// used by <see cref="PlateSubsequentHandler"/>.
    /// </summary>
    /// <param name="task"></param>
    private void SyncCyclingLastState(TaskWithPlateBase task)
    {
        // Only thermocycle tasks carry an iteration to copy; all other tasks return here.
        if (task is not ThermocycleTask thermocycleTask)
        {
            return;
        }

        if (GetRunStep(thermocycleTask) is ThermocycleRunStep thermocycleRunStep)
        {
            thermocycleRunStep.LastIteration = thermocycleTask.LastIteration;
        }
    }
    
    /// <summary>
    /// Rollback task by modifying task's state and insert it always at 0th index.
    /// </summary>
    /// <param name="task"></param>
    private void ResetTask(TaskWithPlateBase task)
    {
        // Clears the error fields and sets the task to Idle, then puts it at the front, so it is
        // the next task dequeued.
        if (task is null) return;

        task.ErrorCode = ServiceResponseCode.Success;
        task.ErrorMessage = string.Empty;
        task.State = TaskState.Idle;
        _tasks.Insert(0, task);
    }
}
