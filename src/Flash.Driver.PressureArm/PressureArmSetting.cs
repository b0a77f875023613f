using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.Motor;
using Talbetra.Flash.Driver.PressureMotor;

namespace Flash.Driver.PressureArm
{
    /// <summary>
    ///     Settings of an arm of pressure motors.
    /// </summary>
    public class PressureArmSetting : ArmSetting
    {
        [JsonProperty(Required = Required.Always)]
        public IDictionary<ArmAxes, PressureMotorSetting> AxisSetting { get; set; }
    }

    /// <summary>
    ///     Settings of a pressure motor; <see cref="Type" /> selects the driver.
    /// </summary>
    public class PressureMotorSetting : MotorSetting
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public new PressureMotorTypes Type { get; set; }
    }
}
