/*
 * Event data wrapping the plate task tied to a subsequent error.
 */
using Flash.DataModel.Tasks;

namespace Flash.DataModel.EventArguments;

public sealed class SubsequentErrorEventArgs : EventArgs
{
    public TaskWithPlateBase Task { get; private set; }

    public SubsequentErrorEventArgs(TaskWithPlateBase task) => this.Task = task;
}
