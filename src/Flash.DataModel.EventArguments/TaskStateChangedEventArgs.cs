/*
 * Event data carrying the task whose state changed.
 */
using Flash.DataModel.Tasks;

namespace Flash.DataModel.EventArguments;

public class TaskStateChangedEventArgs : EventArgs
{
    public TaskStateChangedEventArgs(TaskBase t) =>
        this.Task = t;

    public TaskBase Task { get; }
}
