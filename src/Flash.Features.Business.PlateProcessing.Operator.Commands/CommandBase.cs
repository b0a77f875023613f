using System;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands
{
    /// <summary>
    /// A command runs one task: it tells its notifier (the operator) when the task starts and ends,
    /// and turns an exception into the task's error.
    /// </summary>
    public abstract class CommandBase<TTask, TNotifier>
        where TTask : TaskBase
        where TNotifier : ICommandNotifier
    {
        protected readonly ICSWLogger _logger;

        protected CommandBase(TTask task, TNotifier notifier, ICSWLogger logger)
        {
            CommandTask = task;
            Notifier = notifier;
            _logger = logger;
        }

        public TTask CommandTask { get; protected set; }

        protected TNotifier Notifier { get; }

        /// <summary>
        /// The task runs; a plate move is transporting from its start (the plate sequencer takes a return task that
        /// has started but not ended only in that state).
        /// </summary>
        protected void NotifyTaskStart()
        {
            CommandTask.State = CommandTask is MovePlateTask ? TaskState.Transporting : TaskState.Running;
            NotifyTaskEnd();
        }

        /// <summary>
        /// Tells the task's state to the notifier; a command run without one (HandInitializer's MovePlateCommand) tells nobody.
        /// </summary>
        protected void NotifyTaskEnd()
        {
            if (Notifier != null)
            {
                Notifier.NotifyTaskStateChange(CommandTask);
            }
        }

        protected virtual void HandleError(Exception ex)
        {
            _logger.LogException($"{GetType().Name}, {CommandTask.Name} failed", ex);
            CommandTask.ErrorCode = GetErrorCode(ex);
            CommandTask.ErrorMessage = ex.Message;
            CommandTask.State = TaskState.Error;
        }

        protected static ServiceResponseCode GetErrorCode(Exception ex)
        {
            return ex switch
            {
                ServiceResponseException e => e.ResponseCode,
                ServiceException e => e.ServiceErrorCode,
                AggregateException { InnerException: not null } e => GetErrorCode(e.InnerException),
                _ => ServiceResponseCode.UnhandledException
            };
        }
    }
}
