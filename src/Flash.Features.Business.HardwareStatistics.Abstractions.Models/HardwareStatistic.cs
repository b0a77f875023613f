/*
 * Adds a module usage count and a nullable last calibration date to the inherited error count.
 */
namespace Flash.Features.Business.HardwareStatistics.Abstractions.Models;

public class HardwareStatistic : ErrorCounterStatistic
{
    public int ModuleUsageCount { get; set; }
    public DateTime? LastCalibrationDate { get; set; }
}
