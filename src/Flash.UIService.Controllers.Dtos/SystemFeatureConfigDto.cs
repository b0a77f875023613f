/*
 * Carries the system feature settings sent to the UI. Every property is Required.Always, so
 * Newtonsoft serialization or deserialization throws JsonSerializationException when a value is
 * missing or null.
 */
using System.Diagnostics.CodeAnalysis;
using Flash.Configuration;
using Newtonsoft.Json;

namespace Flash.UIService.Controllers.Dtos;

[ExcludeFromCodeCoverage]
public class SystemFeatureConfigDto
{
    [JsonProperty(Required = Required.Always)]
    public CyclingFeature CyclingFeature { get; set; }

    [JsonProperty(Required = Required.Always)]
    public ImagingFeature ImagingFeature { get; set; }

    [JsonProperty(Required = Required.Always)]
    public int MaxTaskCount { get; set; }

    [JsonProperty(Required = Required.Always)]
    public PrimingRollingFeature PrimingRollingFeature { get; set; }
}
