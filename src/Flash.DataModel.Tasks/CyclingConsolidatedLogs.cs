/*
 * Groups the temperature readings taken during one iteration of one cycling step so they can be
 * sent on as a unit. The constructor fixes the cycle, step and iteration indexes and creates an
 * empty measurement holder. That holder keeps ramping and soaking readings in two separate lists.
 */
using System.Collections.Generic;

namespace Flash.DataModel.Tasks;

/// <summary>
/// Cycling logs that can be sent to cloud.
/// </summary>
public class CyclingConsolidatedLogs
{


    /// <summary>
    /// Both lists are created in the constructor, so callers can add readings straight away without
    /// null checks.
    /// </summary>
    public class TemperatureLogs
    {
        public TemperatureLogs()
        {
            Ramping = new List<TemperatureLog>();
            Soaking = new List<TemperatureLog>();
        }

        public List<TemperatureLog> Ramping { get; set; }
        public List<TemperatureLog> Soaking { get; set; }
    }

    public CyclingConsolidatedLogs(int cycleIndex, int stepIndex, int iteration)
    {
        CycleIndex = cycleIndex;
        CycleStepIndex = stepIndex;
        Iteration = iteration;
        Measurement = new TemperatureLogs();
    }

    public int CycleIndex { get; set; }
    public int CycleStepIndex { get; set; }
    public int Iteration { get; set; }

    public TemperatureLogs Measurement { get; set; }
}
