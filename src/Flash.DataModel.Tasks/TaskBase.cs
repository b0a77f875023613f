using System;
using Flash.Common.Coordinate;
using Flash.Common.ServiceResponse;

namespace Flash.DataModel.Tasks;

public abstract class TaskBase
{
    /// <summary>
    /// If the task has an error and is overridden, it
    /// will continue with the error.
    /// </summary>
    public bool OverrideError { get; set; } = false;

    /// <summary>
    /// If the task was already aborted, do not abort it again.
    /// </summary>
    public bool HasBeenAborted { get; set; } = false;

    /// <summary>
    /// Estimates the current state of plate tracker within the instrument, based on the executing task.
    /// Because there could be scenario where plate tracker in the instrument is not in existing state.
    /// Examples:
    ///     1. Plate is taken by customer.
    ///     2. Failure during retrieving/storing plate.
    /// </summary>
    public PlateTransportState PlateTransportState { get; set; } = PlateTransportState.OnPosition;

    /// <summary>
    /// Every task starts Queued, with a UTC creation time and fresh retry counters. In
    /// ProgressiveTaskBase this State assignment is dropped, because the progress info is not
    /// assigned yet.
    /// </summary>
    protected TaskBase()
    {
        State = TaskState.Queued;
        Created = DateTime.UtcNow;
        ExecutionCountManager = new TaskExecutionCount();
    }

    public string Name { get; protected init; }

    public TaskExecutionCount ExecutionCountManager { get; private set; }

    public string ErrorMessage { get; set; }

    public DateTime Created { get; set; }

    public virtual TaskState State { get; set; }

    public virtual ServiceResponseCode ErrorCode { get; set; }
    public Coordinates GripAroundFixedHandPosition { get; set; }

    /// <summary>
    /// Clears the error and sets the state. Execution counts, OverrideError and HasBeenAborted are
    /// left untouched.
    /// </summary>
    public void ResetTask(TaskState taskState = TaskState.Queued)
    {
        ErrorCode = ServiceResponseCode.SUCCESS_CODE;
        ErrorMessage = string.Empty;
        State = taskState;
    }

    /// <summary>
    /// Counts only while PlateTransportState is Retrieving or Storing. The default OnPosition adds
    /// nothing.
    /// </summary>
    public void IncrementTaskExecution()
    {
        ExecutionCountManager.IncreaseExecutionCount(PlateTransportState);
    }
}
