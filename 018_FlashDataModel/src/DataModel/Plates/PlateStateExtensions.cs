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
            case PlateState.ABORT_REQUESTED:
            case PlateState.STOP_REQUESTED:
                return true;
        }
        return false;
    }

    public static bool CanAbort(this PlateState me) => me == PlateState.RUN_REQUESTED || me == PlateState.RUNNING;
}
