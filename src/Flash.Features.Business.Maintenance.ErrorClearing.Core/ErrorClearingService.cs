/*
 * Clears a module's errors and, when it is faulted, clears the fault and homes it, returning
 * whether homing succeeded. A module that is not faulted only has its temporary error released,
 * with no homing. A faulted hand module is homed with a plate-loss check. Other faulted modules
 * get their fault cleared and are homed if they support it. Any exception yields false.
 */
using System;
using Flash.DataModel.Modules;
using Talbetra.Flash.Common.Logger;
using Flash.Features.Business.Maintenance.ErrorClearing.Abstractions;
using Flash.Module.Drawer;
using Flash.Module.Hand;
using Flash.Module.Imager;
using Flash.Module.PrimerRoller;
using Flash.Module.Thermocycler;
using Flash.Common.ServiceResponse;


namespace Flash.Features.Business.Maintenance.ErrorClearing.Core
{
    public class ErrorClearingService : IErrorClearingService
    {
        private readonly ICSWLogger _cswLogger;

        public ErrorClearingService(ICSWLogger cswLogger)
        {
            _cswLogger = cswLogger;
        }

        /// <summary>
        /// Returns true unless the plate was lost or a step threw. A null module passes both early
        /// checks, throws at ClearFault inside the try, and returns false.
        /// </summary>
        public bool ClearErrorsAndHome(IModule module)
        {
            var isHomed = true;
            // This runs before the fault checks, so drawer slots are cleared even when the method
            // returns early.
            if (module is IDrawerModule drawerModule)
                drawerModule.ClearErrorsForAllSlots();

            if (module != null && !module.IsFaulted && module.TemporaryError == ServiceResponseCode.Ok)
                return isHomed;

            // The exclusion is lifted along with the temporary error, so the module is usable
            // again without homing.
            if (module != null && !module.IsFaulted && module.TemporaryError != ServiceResponseCode.Ok)
            {
                module.SetExcluded(false);
                module.SetTemporaryError(ServiceResponseCode.Ok);
                return isHomed;
            }

            try
            {
                // If it is a Thermocycler, reset UnclampIteration
                if (module is ITCModule tCModule)
                {
                    tCModule.ResetUnclampIteration();
                }


                // For this module, it has special condition because 
                // in spec (hardware funcional) explicitly mentioned
                // that this module is Faulted even though there is no discrepancy
                // therefore, it needs to clear fault state.
                if (module is IHandModule handModule)
                {
                    handModule.ClearFault();
                    handModule.HomeArm();

                    //Check plate loss
                    bool wasPlateLoaded = handModule.HasPlate();
                    handModule.Home();
                    bool platePresent = handModule.HasPlate();
                    if (wasPlateLoaded && !platePresent)
                    {
                        _cswLogger.LogError($"Error clearing on {module.Name} failed. Plate was lost during homing");
                        // The hand is marked faulted again, so a later call re-enters this branch.
                        module.SetFault(ServiceResponseCode.PlateLostExceptionDuringHome);
                        isHomed = false;

                    }
                    else
                    {
                        isHomed = true;

                    }

                }
                else
                {
                    module.ClearFault();
                    isHomed = true;

                    // Modules that cannot home only get their fault cleared and still report true.
                    if (module is IModuleWithHome moduleWithHome)
                        moduleWithHome.Home();
                }
            }
            catch (Exception e)
            {
                _cswLogger.LogException($"Error clearing on {module?.Name} failed", e);
                isHomed = false;
            }

            return isHomed;
        }
    }
}
