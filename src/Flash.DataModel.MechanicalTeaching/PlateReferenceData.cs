/*
 * Required JSON reference dimensions of a plate: the edge-to-middle and sensor-to-middle
 * distances, thickness and width. Loading fails if any of them is absent.
 */
using Flash.Common.Configuration;
using Newtonsoft.Json;

namespace Flash.DataModel.MechanicalTeaching;

public class PlateReferenceData : ConfigJson<PlateReferenceData>
{
    [JsonProperty(Required = Required.Always)]
    public double EdgeToMiddle { get; set; }

    [JsonProperty(Required = Required.Always)]
    public double SensorToMiddle { get; set; }

    [JsonProperty(Required = Required.Always)]
    public double Thickness { get; set; }

    [JsonProperty(Required = Required.Always)]
    public double Width { get; set; }
}
