/*
 * Roll calibration configuration holding a required offset and an integer force. Json.NET fails to
 * load it when either one is missing.
 */
using Flash.Common.Configuration;
using Newtonsoft.Json;

namespace Flash.DataModel.MechanicalTeaching;

public class RollCalibrationSettings : ConfigJson<RollCalibrationSettings>
{
    [JsonProperty(Required = Required.Always)]
    public double Offset { get; set; }

    [JsonProperty(Required = Required.Always)]
    public int Force { get; set; }
}
