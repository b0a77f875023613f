namespace Flash.DataModel.Tasks;

/// <summary>
/// What a plate notification means for the history of its run step (see FlashEnumMapping). The storage names the
/// same kinds RUNNING, ERROR and CANCELING.
/// </summary>
public enum TaskHistoryType
{
    _IGNORE_,
    STARTED,
    COMPLETED,
    ABORTED,
    FAILED,

    RUNNING = STARTED,
    ERROR = FAILED,
    CANCELING = ABORTED
}
