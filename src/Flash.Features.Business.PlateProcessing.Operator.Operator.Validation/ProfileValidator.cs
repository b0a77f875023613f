using System.Linq;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Microplate;
using Flash.DataModel.RunSteps;

namespace Flash.Features.Business.PlateProcessing.Operator.Operator.Validation
{
    /// <summary>
    /// A run step can be turned into a task when it has what its task needs: the prime and roll a velocity profile of
    /// the plate's microplate reference, the thermocycling cycles with steps, the imaging channels.
    /// </summary>
    public sealed class ProfileValidator : IProfileValidator
    {
        public ServiceResponseCode Validate(RunStepBase runStep, IMicroplateReference microplateReference)
        {
            bool isValid = runStep switch
            {
                PrimeAndRollRunStep primeAndRoll => microplateReference?.VelocityProfiles?.Any(p => p.Uuid == primeAndRoll.VelocityProfile) == true,
                ThermocycleRunStep thermocycle => thermocycle.Cycles?.Count > 0 && thermocycle.Cycles.All(c => c.NumberOfCycles > 0 && c.CyclingSteps?.Count > 0),
                ImagingRunStep imaging => imaging.ImagingChannels?.Count > 0,
                _ => false
            };

            return isValid ? ServiceResponseCode.None : ServiceResponseCode.RunStepGeneralError;
        }
    }
}
