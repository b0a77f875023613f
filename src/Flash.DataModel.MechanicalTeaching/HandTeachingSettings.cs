/*
 * Hand-teaching search configuration loaded from JSON, with the step size, search radius, starting
 * position and start offset all required. The two arrays are exposed again as axis-keyed
 * Coordinates, rebuilt on every read from their first three entries.
 */
using Flash.Common.Configuration;
using Flash.Common.Coordinate;
using Newtonsoft.Json;

// ReSharper disable ConvertIfStatementToSwitchStatement

namespace Flash.DataModel.MechanicalTeaching;

public class HandTeachingSettings : ConfigJson<HandTeachingSettings>
{
    [Obsolete]
    public double PlateWidth { get; set; }

    [JsonProperty(Required = Required.Always)]
    public double SearchStepSize { get; set; }

    [JsonProperty(Required = Required.Always)]
    public double[] SearchRadius { get; set; }

    [JsonProperty("InitialPosition", Required = Required.Always)]
    public double[] StartingPosition { get; set; }

    [JsonProperty(Required = Required.Always)]
    public HandTeachingOffset SearchStartPositionOffset { get; set; }

    /// <summary>
    /// Backed by the array stored under the JSON key InitialPosition. An array with fewer than
    /// three entries throws when this property is read, not at load.
    /// </summary>
    [JsonIgnore]
    public Coordinates InitialPosition => new()
    {
        [Axis.X] = this.StartingPosition[0],
        [Axis.Y] = this.StartingPosition[1],
        [Axis.Z] = this.StartingPosition[2],
    };

    [JsonIgnore]
    public Coordinates MaxSearchRadius => new()
    {
        [Axis.X] = this.SearchRadius[0],
        [Axis.Y] = this.SearchRadius[1],
        [Axis.Z] = this.SearchRadius[2],
    };

    /// <summary>
    /// This value is not marked required, so it stays 0 when the file omits it.
    /// </summary>
    public double AutoCalibrationPositionDifference { get; set; }
}
