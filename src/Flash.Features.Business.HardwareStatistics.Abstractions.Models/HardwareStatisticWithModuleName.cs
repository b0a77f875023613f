/*
 * Both types pair a module name with statistics under fixed lower camel case JSON keys; the first
 * carries a full HardwareStatistic, while the second flattens it to a single error count.
 */
using Newtonsoft.Json;

namespace Flash.Features.Business.HardwareStatistics.Abstractions.Models;

public class HardwareStatisticWithModuleName
{
    [JsonProperty("moduleName")] 
    public string ModuleName { get; set; }
    [JsonProperty("statistics")] 
    public HardwareStatistic HardwareStatistic { get; set; }
}

public class HardwareErrorStatisticWithModuleName
{
    [JsonProperty("moduleName")] 
    public string ModuleName { get; set; }
    [JsonProperty("errorCounter")] 
    public int ErrorCounter { get; set; }
}
