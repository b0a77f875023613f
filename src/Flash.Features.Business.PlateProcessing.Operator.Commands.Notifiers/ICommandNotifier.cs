/*
 * Lets commands report a change in the state of a task.
 */
using Flash.DataModel.Tasks;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers
{
    public interface ICommandNotifier
    {
        void NotifyTaskStateChange(TaskBase task);
    }
}
