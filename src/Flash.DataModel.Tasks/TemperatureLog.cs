/*
 * One timestamped temperature reading, set only through the constructor. CyclingConsolidatedLogs
 * collects these in its ramping and soaking lists.
 */
using System;

namespace Flash.DataModel.Tasks;

public class TemperatureLog
{
    public TemperatureLog(float temperature, DateTime timeStamp)
    {
        Temperature = temperature;
        Timestamp = timeStamp;
    }

    public DateTime Timestamp { get; }

    public float Temperature { get; }
}
