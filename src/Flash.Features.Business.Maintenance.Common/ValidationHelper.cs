/*
 * Reads health and slot status codes from modules and drawers as boolean checks with out error
 * codes.
 */
using System.Collections.Generic;

using Flash.Common.ServiceResponse;
using Flash.DataModel.Modules;
using Flash.Module.Drawer;

namespace Flash.Features.Business.Maintenance.Common
{
    public static class ValidationHelper
    {
        public static bool IsModuleHealthy(this IModule module, out ServiceResponseCode errorCode)
        {
            // The module's error code is reported even when the module is healthy.
            errorCode = module.ErrorCode;
            return !module.IsFaulted;
        }

        public static bool AreModulesHealthy(IEnumerable<IModule> modulesSortedPriority, out ServiceResponseCode errorCode)
        {
            // An empty sequence leaves Ok. Otherwise the code comes from the last module checked,
            // which is the first faulted one, or the final module's own code when all are healthy.
            errorCode = ServiceResponseCode.Ok;

            foreach (var module in modulesSortedPriority)
            {
                var moduleIsHealthy = IsModuleHealthy(module, out errorCode);
                if (!moduleIsHealthy)
                    return false;
            }

            return true;
        }

        public static bool ValidateSlotState(this IDrawerModule drawer, int slotIndex, out ServiceResponseCode errorCode)
        {
            // A slot counts as valid only when its status is exactly Ok.
            errorCode = drawer.Slots[slotIndex].Status;
            return errorCode == ServiceResponseCode.Ok;
        }
    }
}
