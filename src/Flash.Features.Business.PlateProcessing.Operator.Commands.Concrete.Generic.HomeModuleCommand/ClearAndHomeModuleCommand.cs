/*
 * Clears the errors of a faulted module and homes it through the error-clearing service, while it
 * holds a booking on the free drawer modules and on the module at the task's plate position. The
 * bookings and the Processing state are set synchronously before the background task starts. The
 * finally block releases them and sets the task to Completed. Exceptions are logged and rethrown,
 * so a caller must await or observe the returned task to see failures; even then the task state
 * becomes Completed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Flash.DataModel.Modules;
using Flash.DataModel.Tasks;
using Flash.Features.Business.Maintenance.ErrorClearing.Abstractions;
using Flash.Module.Drawer;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Generic.HomeModuleCommand
{
    public class ClearAndHomeModuleCommand : ICommand
    {
        private readonly ClearAndHomeTask _commandTask;

        private readonly IModule _faultedModule;

        private readonly IErrorClearingService _errorClearingService;

        /// <summary>
        /// The same list is walked again in the finally block to release each drawer, so the
        /// drawers that get unbooked are the ones that were booked.
        /// </summary>
        private readonly IList<IDrawerModule> _freeDrawerModules;

        private readonly ICSWLogger _logger;

        public ClearAndHomeModuleCommand(IModule faultedModule, IList<IDrawerModule> freeDrawerModules,
                                         IErrorClearingService errorClearingService, ClearAndHomeTask task, ICSWLogger logger)
        {
            _freeDrawerModules = freeDrawerModules;
            _errorClearingService = errorClearingService;
            _faultedModule = faultedModule;
            _commandTask = task;
            _logger = logger;
        }

        public Task RunAsync()
        {
            // get all free modules an set this command as their BookedBy
            foreach (var freeDrawerModule in _freeDrawerModules)
            {
                freeDrawerModule.BookedBy = this;
            }
            // The module holding the task's plate is booked as well, separately from the faulted
            // module passed to the constructor.
            _commandTask.PlatePosition.Module.BookedBy = this;

            _commandTask.State = TaskState.Processing;
            var task = Task.Run(() =>
            {
                try
                {
                    _logger.LogInfo("Clear errors and home module " + _faultedModule.Name);

                    _errorClearingService.ClearErrorsAndHome(_faultedModule);
                }
                catch (Common.ServiceResponse.ServiceResponseException serviceEx)
                {
                    _logger.LogException(
                        $"During clearing errors and homing module {_faultedModule.Name} service exception occur with code ({(int)serviceEx.ResponseCode}){serviceEx.ResponseCode}",
                        serviceEx);
                    // A bare throw keeps the original stack trace and makes the returned Task
                    // fault.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogException("Unexpected exception occur", ex);
                    throw;
                }
                finally
                {
                    foreach (var freeDrawerModule in _freeDrawerModules)
                    {
                        freeDrawerModule.BookedBy = null;
                    }

                    _commandTask.PlatePosition.Module.BookedBy = null;

                    // Set on failure too, so Completed here does not mean the clearing succeeded.
                    _commandTask.State = TaskState.Completed;
                }
            });

            return task;
        }
    }
}
