/*
 * Configuration for the four teaching offsets X1, X2, Y and Z. Required.Always makes
 * deserialization fail when any of them is missing or null.
 */
using Flash.Common.Configuration;
using Newtonsoft.Json;

namespace Flash.DataModel.MechanicalTeaching;

public class HandTeachingOffset : ConfigJson<HandTeachingOffset>
{
    [JsonProperty(Required = Required.Always)]
    public double X1 { get; set; }

    [JsonProperty(Required = Required.Always)]
    public double X2 { get; set; }

    [JsonProperty(Required = Required.Always)]
    public double Y { get; set; }

    [JsonProperty(Required = Required.Always)]
    public double Z { get; set; }
}
