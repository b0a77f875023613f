using System.Collections.Generic;
using Newtonsoft.Json;
using Talbetra.Flash.Driver.Arm;

namespace Flash.Driver.Arm
{
    /// <summary>
    ///     Settings of an arm of two-state actuators.
    /// </summary>
    public class TwoStateArmSetting : ArmSetting
    {
        [JsonProperty(Required = Required.Always)]
        public IDictionary<ArmAxes, TsActuatorSetting> AxisSetting { get; set; }
    }
}
