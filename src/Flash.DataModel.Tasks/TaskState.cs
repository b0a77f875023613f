namespace Flash.DataModel.Tasks;

/// <summary>
/// State of a task and of the run step it executes (a run step shares its <see cref="TaskProgressInfo"/> with its task).
/// The parts of the program name some states differently; such names are aliases of one value, so that e.g. a command
/// ending its task with Finished lets the plate sequencer (waiting for Completed) and the task sequencer (waiting for
/// Done) go on.
/// </summary>
public enum TaskState
{
    Idle,
    Pending,
    Running,
    Completed,
    CompletedDueError,
    Aborted,
    AbortFailed,
    Cancelled,
    CancelledDuringTransport,
    CompletedWithPendingError,
    FinishedAfterAbortDuringTransport,
    Interrupted,
    MustBeRedone,
    PartiallyProcessed,
    Postponed,
    Skipped,
    Termated,
    Timeout,
    TransportError,
    Warning,

    // an imaging started that waits in the operator's queue to go on (NormalOperator puts it back there); not the
    // state a command starts its task with
    InProgress,

    // a move that ended with the plate left between hand and module (NormalOperator's subsequent error handling):
    // the plate sequencer fails the plate and its return as for a task to be redone
    SubsequentError = MustBeRedone,
    Queued = Idle,
    Ready = Idle,
    Submitted = Idle,
    ToDo = Idle,
    Transporting = Pending,
    Processing = Running,
    ProcessActionRunning = Running,
    Started = Running,
    Done = Completed,
    Finished = Completed,
    Error = CompletedDueError,
    Exception = CompletedDueError,
    Failed = CompletedDueError,
    Faulted = CompletedDueError,
    Stopped = Interrupted,
    Timedout = Timeout
}
