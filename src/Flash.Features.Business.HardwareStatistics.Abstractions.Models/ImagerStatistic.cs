/*
 * Extends the base module statistics with per-colour tallies for the camera and LED filter wheels,
 * plus illuminator up time and on/off cycle counts.
 */
namespace Flash.Features.Business.HardwareStatistics.Abstractions.Models;

public class ImagerStatistic : HardwareStatistic
{
    /// <summary>
    /// Creating both wheels here makes all their counters start at zero on a new instance.
    /// </summary>
    public ImagerStatistic()
    {
        CameraFilterWheelUsage = new FilterWheelStatistic();
        LedFilterWheelUsage = new FilterWheelStatistic();
    }

    public FilterWheelStatistic CameraFilterWheelUsage { get; set; }
    public FilterWheelStatistic LedFilterWheelUsage { get; set; }
    public int IlluminatorUpTime { get; set; }
    public int IlluminatorOnOffCycles { get; set; }
}
