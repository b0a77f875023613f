using System.Collections.Generic;
using Flash.DataModel.Database.Enums;
using Flash.DataModel.Profile;

namespace Flash.DataModel.RunSteps
{
    /// <summary>
    /// Thermocycling of the plate: its cycling groups, and where cycling stood last.
    /// </summary>
    public class ThermocycleRunStep : RunStepBase
    {
        public List<ThermocycleProfileCycling> Cycles { get; set; }

        public ThermoCycleIteration LastIteration { get; set; }

        public override TaskProfileTypeEnum GetTaskProfileType() => TaskProfileTypeEnum.Thermocycling;
    }
}
