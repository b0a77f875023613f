using System.Collections.Generic;
using System.Linq;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Modules;
using Flash.DataModel.Profile;
using Flash.Module.Common;
using Flash.Module.Thermocycler;

namespace Flash.Features.Business.PlateProcessing.Operator.Operator.Validation
{
    /// <summary>
    /// A thermocycler can run a profile when every step's temperatures lie in its temperature range and every step's
    /// ramping speed (when given) in its ramping speed range.
    /// </summary>
    public sealed class TcCompatibilityChecker : ITcCompatibilityChecker
    {
        public ServiceResponseCode CheckTcModuleCapability(IEnumerable<ThermocycleProfileCycling> cycles, IModule<TCModuleState> moduleToCheck)
        {
            if (moduleToCheck is not ITCModule tcModule)
            {
                return ServiceResponseCode.TCUndefinedModuleError;
            }

            bool isCompatible = cycles.SelectMany(c => c.CyclingSteps).All(step =>
                (step.TemperatureArray?.Temperatures ?? new[] { step.Temperature }).All(t => t >= tcModule.MinTemp && t <= tcModule.MaxTemp)
                && (step.RampingSpeed <= 0 || (step.RampingSpeed >= tcModule.MinRampingSpeed && step.RampingSpeed <= tcModule.MaxRampingSpeed)));

            return isCompatible ? ServiceResponseCode.Success : ServiceResponseCode.TCError;
        }
    }
}
