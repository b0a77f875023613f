/*
 * Arm settings holding a motor setting per axis; JSON deserialization fails when AxisSetting is
 * missing.
 */
using System.Collections.Generic;
using Flash.Common.Coordinate;
using Talbetra.Flash.Driver.Motor;
using Newtonsoft.Json;

namespace Talbetra.Flash.Driver.Arm;

public class LinearArmSetting : ArmSetting
{
    [JsonProperty(Required = Required.Always)]
    public IDictionary<ArmAxes, MotorSetting> AxisSetting { get; set; }
}
