/*
 * Checks a run step against a microplate reference and returns the outcome as a service response
 * code.
 */
using Flash.Common.ServiceResponse;
using Flash.DataModel.Microplate;
using Flash.DataModel.RunSteps;
using Flash.DataModel.Tasks;

namespace Flash.Features.Business.PlateProcessing.Operator.Operator.Validation
{
    public interface IProfileValidator
    {
        ServiceResponseCode Validate(RunStepBase runStep, IMicroplateReference microplateReference);
    }
}
