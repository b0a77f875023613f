using System;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Modules;
using Flash.Module.Hand;
using Flash.Module.Thermocycler;
using Talbetra.Flash.Common.Logger;
using System.Threading.Tasks;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Generic.HomeModuleCommand
{
    // Command to home module
    // If not successful will set ErrorCode field - check outside of method.
    // Can be used for synchronous home by simply awaiting RunAsync method().
    // Can be used for asynchronous home by either awaiting or not awaiting RunAsync method(), and checking
    // Module.BookedBy property every now and then.
    public class HomeModuleCommand : ICommand
    {
        private readonly ICSWLogger _logger;

        private readonly IModuleWithHome _module;

        public HomeModuleCommand(IModuleWithHome module, ICSWLogger logger)
        {
            _module = module;
            _logger = logger;
        }

        public ServiceResponseCode ErrorCode { get; private set; }

        public Task RunAsync()
        {
            // The booking is taken before the work starts, so it is visible as soon as RunAsync
            // returns.
            _module.BookedBy = this;
            var task = Task.Run(() =>
            {
                try
                {
                    _logger.LogInfo("Homing module : " + _module.Name);
                    _module.Home();
                }
                catch (Common.ServiceResponse.ServiceResponseException serviceEx)
                {
                    ErrorCode = serviceEx.ResponseCode;
                    _logger.LogError("Error occurred", serviceEx);
                }
                catch (Exception ex)
                {
                    // Every failure without its own response code maps to HomeModuleError,
                    // whatever the module type.
                    ErrorCode = ServiceResponseCode.HomeModuleError;
                    _logger.LogError("Error occurred", ex);
                }
                finally
                {
                    // The booking is released in every outcome.
                    _module.BookedBy = null;
                }
            }
                );

            return task;
        }
    }
}
