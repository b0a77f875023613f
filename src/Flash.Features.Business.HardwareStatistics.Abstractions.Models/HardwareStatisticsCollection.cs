/*
 * Gathers a plate run count and per-module statistics, each under a fixed JSON key; the primer,
 * both cyclers and the imager carry full HardwareStatistic entries, while both drawers and the
 * hand carry only an error count.
 */
using Newtonsoft.Json;

namespace Flash.Features.Business.HardwareStatistics.Abstractions.Models;

public class HardwareStatisticCollection
{
    [JsonProperty("platesRunCount")] 
    public int PlatesRunCount { get; set; }

    /// <summary>
    /// Each module entry is nullable, so a missing module stays null and, under Newtonsoft's
    /// default settings, is written as a JSON null rather than dropped.
    /// </summary>
    [JsonProperty("primer")] 
    public HardwareStatisticWithModuleName? PrimerRollerStatistic { get; set; }

    [JsonProperty("cycler0")] 
    public HardwareStatisticWithModuleName? Thermocycler0Statistic { get; set; }

    [JsonProperty("cycler1")] 
    public HardwareStatisticWithModuleName? Thermocycler1Statistic { get; set; }

    [JsonProperty("imager")] 
    public HardwareStatisticWithModuleName? ImagerStatistic { get; set; }

    [JsonProperty("drawer0")] 
    public HardwareErrorStatisticWithModuleName? Drawer0Statistic { get; set; }
    
    [JsonProperty("drawer1")] 
    public HardwareErrorStatisticWithModuleName? Drawer1Statistic { get; set; }

    [JsonProperty("hand")] 
    public HardwareErrorStatisticWithModuleName? HandStatistic { get; set; }
}
