/*
 * Adds a request to process the next task to task-state notification.
 */
namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers
{
    public interface ITriggerNotifier : ICommandNotifier
    {
        void TriggerProcessNextTask();
    }
}
