/*
 * Checks whether a thermocycler module, typed by its TC module state, can run the given thermal
 * cycling steps, and returns the result as a service response code.
 */
using System.Collections.Generic;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Modules;
using Flash.DataModel.Notifier;
using Flash.DataModel.Profile;
using Flash.DataModel.Tasks;
using Flash.Module.Common;
using Flash.Module.Thermocycler;

namespace Flash.Features.Business.PlateProcessing.Operator.Operator.Validation
{
    public interface ITcCompatibilityChecker
    {
        ServiceResponseCode CheckTcModuleCapability(IEnumerable<ThermocycleProfileCycling> cycles,
                                                    IModule<TCModuleState> moduleToCheck);
    }
}
