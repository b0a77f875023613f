using Flash.DataModel.Plates;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Flash.Features.Business.PlateSchedule.Abstractions;

/// <summary>
/// A plate in the run queue.
/// </summary>
public sealed class ScheduleTask
{
    public string Barcode { get; init; }

    public string Uuid { get; init; }

    public int Priority { get; init; }

    [JsonConverter(typeof(StringEnumConverter))]
    public PlateState State { get; init; }

    public string RunBy { get; init; }

    /// <summary>
    /// Milliseconds left until the plate's run is finished.
    /// </summary>
    public int RemainingTime { get; init; }
}
