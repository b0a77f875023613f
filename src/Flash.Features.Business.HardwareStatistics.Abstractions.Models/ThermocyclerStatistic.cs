/*
 * Adds an unsigned controller up time and a sticky-plate count to the base module statistics.
 */
namespace Flash.Features.Business.HardwareStatistics.Abstractions.Models;

public class ThermocyclerStatistic : HardwareStatistic
{
    public uint ControllerUpTime { get; set; }
    public int StickyPlateSituationsCount { get; set; }
}
