/*
 * Runs a single clamp or unclamp of a module on a thread-pool task and marks the module as booked
 * by the command while the move runs. RunAsync sets BookedBy before it starts the work and clears
 * it in a finally block, so a caller that does not await can poll BookedBy to learn when the move
 * has ended. Failures are caught and not rethrown, so the result has to be read from ErrorCode
 * afterwards.
 */
using System;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Modules;
using Flash.Module.Hand;
using Flash.Module.Thermocycler;
using Talbetra.Flash.Common.Logger;
using System.Threading.Tasks;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Generic.ClamperCommand
{
    // Command to clamp / unclamp module
    // If not successful will set ErrorCode field - check outside of method.
    // Can be used for synchronous clamp by simply awaiting RunAsync method().
    // Can be used for asynchronous clamp by either awaiting or not awaiting RunAsync method(), and checking
    // Module.BookedBy property every now and then.
    public class ClamperCommand : ICommand
    {
        private readonly bool _shouldClamp;

        private readonly ICSWLogger _logger;

        private readonly IModuleWithClamper _module;

        public ClamperCommand(IModuleWithClamper module, bool shouldClamp, ICSWLogger logger)
        {
            _module = module;
            _shouldClamp = shouldClamp;
            _logger = logger;
        }

        public ServiceResponseCode ErrorCode { get; private set; }

        public Task RunAsync()
        {
            // Set on the calling thread before Task.Run, so the module already reads as booked
            // when RunAsync returns, even if the work has not started yet.
            _module.BookedBy = this;
            var task = Task.Run(() =>
            {
                try
                {
                    if (_shouldClamp)
                    {
                        _logger.LogInfo("clamping module : " + _module.Name);
                        _module.Clamp();
                    }
                    else
                    {
                        _logger.LogInfo("unclamping module : " + _module.Name);
                        // Thermocycler modules unclamp through ShortUnClamp instead of the generic
                        // UnClamp.
                        if (_module is ITCModule tcModule)
                        {
                            tcModule.ShortUnClamp();
                        }
                        else
                        {
                            _module.UnClamp();
                        }
                    }
                }
                catch (Common.ServiceResponse.ServiceResponseException serviceEx)
                {
                    // A service exception passes its own code through; with no exception,
                    // ErrorCode keeps the enum's default value.
                    ErrorCode = serviceEx.ResponseCode;

                    _logger.LogError("Error occurred", serviceEx);
                }
                catch (Exception ex)
                {
                    // Any other exception maps to a generic code picked by module type; for
                    // example, a TC module gets TCUndefinedModuleError.
                    ErrorCode = _module.ModuleType switch
                    {
                        ModuleType.TC => ServiceResponseCode.TCUndefinedModuleError,
                        ModuleType.PrimerRoller => ServiceResponseCode.PrimerRollerModuleError,
                        _ => ServiceResponseCode.UndefinedModuleError,
                    };

                    _logger.LogError("Error occurred", ex);
                }
                finally
                {
                    // Runs on both success and failure, which releases the module for other
                    // commands.
                    _module.BookedBy = null;
                }
            }
                );

            return task;
        }
    }
}
