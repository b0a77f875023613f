/*
 * JSON configuration for filling calibration made up of five motion values. Each is marked
 * Required.Always, so Json.NET rejects a file that omits any of them or sets one to null, instead
 * of leaving it at zero.
 */
using Flash.Common.Configuration;
using Newtonsoft.Json;

namespace Flash.DataModel.MechanicalTeaching;

public class FillingCalibrationSettings : ConfigJson<FillingCalibrationSettings>
{
    [JsonProperty(Required = Required.Always)]
    public float Acceleration { get; set; }

    [JsonProperty(Required = Required.Always)]
    public float Destination { get; set; }

    [JsonProperty(Required = Required.Always)]
    public float MotorTravelCurrent { get; set; }

    [JsonProperty(Required = Required.Always)]
    public float Offset { get; set; }

    [JsonProperty(Required = Required.Always)]
    public float Velocity { get; set; }
}
