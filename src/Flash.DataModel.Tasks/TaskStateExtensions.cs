/*
 * Groups task states. Only Transporting and Running can be aborted. Success, both cancellation
 * states, TransportError and Error all count as finished, so IsCompleted doesn't mean success.
 */
namespace Flash.DataModel.Tasks;

public static class TaskStateExtensions
{
    public static bool IsAbortable(this TaskState me) =>
        me == TaskState.Transporting ||
        me == TaskState.Running;

    public static bool IsCompleted(this TaskState me) =>
        me == TaskState.Completed ||
        me == TaskState.Cancelled ||
        me == TaskState.CancelledDuringTransport ||
        me == TaskState.TransportError ||
        me == TaskState.Error;
}
