/*
 * Moves an excluded primer roller or thermocycler module out of the way and reports progress
 * through a SafePositionTask and a notifier. RunAsync books the module, then on a background task
 * sets the task to Processing, notifies, performs the move and records Completed or Faulted. The
 * finally block copies ErrorCode onto the task, sends a second notification and releases the
 * booking, so listeners hear once on entry and once on exit. Errors are not rethrown, so callers
 * inspect ErrorCode or the task state instead.
 */
using System;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Modules;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using Flash.Module.Hand;
using Flash.Module.PrimerRoller;
using Flash.Module.Thermocycler;
using Talbetra.Flash.Common.Logger;
using System.Threading.Tasks;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Generic.ClamperCommand
{
    // Command to move module to a safe position
    // If not successful will set ErrorCode field - check outside of method.
    // Can be used for synchronous move by simply awaiting RunAsync method().
    // Can be used for asynchronous move by either awaiting or not awaiting RunAsync method(), and checking
    // Module.BookedBy property every now and then.
    public class SafePositionCommand : ICommand
    {
        public SafePositionCommand(IModuleWithClamper module, SafePositionTask task, ITriggerNotifier notifier, ICSWLogger logger)
        {
            _module = module;
            _task = task;
            _notifier = notifier;
            _logger = logger;
        }

        /// <summary>
        /// Starts as Success, so a run with no exceptions copies Success onto the task in the
        /// finally block.
        /// </summary>
        public ServiceResponseCode ErrorCode { get; private set; } = ServiceResponseCode.Success;

        private readonly ICSWLogger _logger;

        private readonly IModuleWithClamper _module;

        private readonly ITriggerNotifier _notifier;

        private readonly SafePositionTask _task;

        public Task RunAsync()
        {
            _module.BookedBy = this;
            var task = Task.Run(() =>
            {
                try
                {
                    _task.State = TaskState.Processing;
                    _notifier.NotifyTaskStateChange(_task);

                    // Cases are tested in order, so a module matching both interfaces takes the
                    // primer roller branch. A module matching neither still ends Completed with no
                    // hardware action.
                    switch (_module)
                    {
                        case IPrimerRollerModule primerRollerModule:
                            _logger.LogInfo("Moving primer roller to safe position");
                            // The move happens only for an excluded module; an included one goes
                            // straight to Completed without moving.
                            if (primerRollerModule.Excluded)
                            {
                                primerRollerModule.Clamp();
                            }

                            break;
                        case ITCModule tcModule:
                            _logger.LogInfo("Moving thermocycler to avoid plate collision");
                            // As with the primer roller, only an excluded thermocycler is moved.
                            if (tcModule.Excluded)
                            {
                                tcModule.MoveToAvoidPlateCollision();
                            }

                            break;
                    }

                    _task.State = TaskState.Completed;
                }
                catch (Common.ServiceResponse.ServiceResponseException serviceEx)
                {
                    ErrorCode = serviceEx.ResponseCode;
                    // Faulted is set here, before the finally block sends the notification, so
                    // listeners see the failure state.
                    _task.State = TaskState.Faulted;

                    _logger.LogError("Error occurred", serviceEx);
                }
                catch (Exception ex)
                {
                    ErrorCode = _module.ModuleType switch
                    {
                        ModuleType.TC => ServiceResponseCode.TCUndefinedModuleError,
                        ModuleType.PrimerRoller => ServiceResponseCode.PrimerRollerModuleError,
                        _ => ServiceResponseCode.UndefinedModuleError,
                    };
                    _task.State = TaskState.Faulted;

                    _logger.LogError("Error occurred", ex);
                }
                finally
                {
                    // Runs after both success and failure, so the task always carries the final
                    // ErrorCode and gets a closing notification.
                    _task.ErrorCode = ErrorCode;
                    _notifier.NotifyTaskStateChange(_task);

                    _module.BookedBy = null;
                }
            }
                );

            return task;
        }
    }
}
