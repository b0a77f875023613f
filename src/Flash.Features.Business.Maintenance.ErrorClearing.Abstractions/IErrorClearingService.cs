using Flash.DataModel.Modules;

namespace Flash.Features.Business.Maintenance.ErrorClearing.Abstractions
{
    public interface IErrorClearingService
    {
        /// <summary>
        /// Clears the module's fault (and its drawer slots' errors) and homes it.
        /// </summary>
        /// <returns>False when clearing or homing failed.</returns>
        bool ClearErrorsAndHome(IModule module);
    }
}
