/*
 * Sorts plate states, which come in an upper-case and a Pascal-case naming set, into not-running,
 * completed, running and abortable groups. The completed states plus IDLE and Idle make up the
 * not-running set. Failed counts as running, while Error counts as completed. Any state that a
 * method does not list returns false from it.
 */
namespace Flash.DataModel.Plates;

public static class PlateStateExtensions
{
    public static bool IsNotRunning(this PlateState me)
    {
        switch (me)
        {
            case PlateState.IDLE:
            case PlateState.ABORTED:
            case PlateState.STOPPED:
            case PlateState.RUN_COMPLETED:
            case PlateState.ABORT_FAILED:
            case PlateState.STOP_FAILED:
            case PlateState.Idle:
            case PlateState.Success: case PlateState.Aborted: case PlateState.Error: case PlateState.AbortedWithPendingError: case PlateState.FailedWithPendingError:
                return true;
        }
        return false;
    }

    public static bool IsCompleted(this PlateState me)
    {
        switch (me)
        {
            case PlateState.RUN_COMPLETED:
            case PlateState.ABORTED:
            case PlateState.STOPPED:
            case PlateState.ABORT_FAILED:
            case PlateState.STOP_FAILED:
            case PlateState.Success: case PlateState.Aborted: case PlateState.Error: case PlateState.AbortedWithPendingError: case PlateState.FailedWithPendingError:
                return true;
        }
        return false;
    }

    public static bool IsRunning(this PlateState me)
    {
        switch (me)
        {
            case PlateState.RUN_REQUESTED:
            case PlateState.RUNNING:
            // Pending abort and stop requests still count as running, as does Aborting.
            case PlateState.ABORT_REQUESTED:
            case PlateState.STOP_REQUESTED:
            case PlateState.Queued: case PlateState.Running: case PlateState.Aborting: case PlateState.Failed:
                return true;
        }
        return false;
    }

    /// <summary>
    /// Only requested, queued or running states can be aborted; ABORT_REQUESTED, STOP_REQUESTED and
    /// Aborting cannot.
    /// </summary>
    public static bool CanAbort(this PlateState me) => me is PlateState.RUN_REQUESTED or PlateState.RUNNING or PlateState.Queued or PlateState.Running;
}
