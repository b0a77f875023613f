using Flash.Common.ServiceResponse;
using Flash.Features.Business.Maintenance.ErrorClearing.Abstractions.Dto;
using Flash.Module.Thermocycler;

namespace Flash.Features.Business.Maintenance.ErrorClearing.Abstractions
{
    public interface IErrorClearingRequestHandler
    {
        /// <summary>
        /// Clears and homes every faulted module, returns the plates left in modules to their slots and rescans the barcodes.
        /// </summary>
        ErrorsClearingDto ClearAllModulesErrorsWithoutRestart();

        /// <summary>
        /// Clears every module's fault without homing, before the instrument restarts.
        /// </summary>
        ErrorsClearingDto ClearAllModulesErrors();

        bool CanBeClearedWithoutRestart();

        ServiceResponseCode ClearThermocyclerCalibrationErrors(ITCModule thermocyclerModule, int waitTimeInSeconds = 10);
    }
}
