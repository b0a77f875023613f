using System;
using System.Threading.Tasks;
using Flash.DataModel.Modules;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Operator.Commands;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using Flash.Module.PrimerRoller;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.Maintenance.Calibration.Core.PrimerRoller.Concrete
{
    /// <summary>
    /// A maintenance command on the primer/roller: it books the module while its steps run in the background;
    /// the task is Done when they end well, else it keeps their error.
    /// </summary>
    public abstract class PrimerRollerCommand<TTask> : CommandBase<TTask, ITriggerNotifier>, ICommand
        where TTask : TaskBase
    {
        protected PrimerRollerCommand(IPrimerRollerModule module, TTask task, ITriggerNotifier notifier, ICSWLogger logger)
            : base(task, notifier, logger)
        {
            Module = module;
        }

        protected IPrimerRollerModule Module { get; }

        public Task RunAsync()
        {
            Module.BookedBy = this;
            NotifyTaskStart();

            return Task.Run(() =>
            {
                try
                {
                    Run();
                    CommandTask.State = TaskState.Done;
                }
                catch (Exception e)
                {
                    HandleError(e);
                }
                finally
                {
                    NotifyTaskEnd();
                    Module.BookedBy = null;
                }
            });
        }

        protected abstract void Run();
    }
}
