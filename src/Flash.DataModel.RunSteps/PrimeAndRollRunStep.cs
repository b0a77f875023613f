using Flash.DataModel.Database.Enums;

namespace Flash.DataModel.RunSteps
{
    /// <summary>
    /// Priming and rolling of the plate, with the plate type's velocity profile of this uuid.
    /// </summary>
    public class PrimeAndRollRunStep : RunStepBase
    {
        public string VelocityProfile { get; set; }

        public override TaskProfileTypeEnum GetTaskProfileType() => TaskProfileTypeEnum.PrimingRolling;
    }
}
