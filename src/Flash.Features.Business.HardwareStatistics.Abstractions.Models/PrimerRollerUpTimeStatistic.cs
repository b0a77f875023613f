/*
 * Adds a primer roller up time counter to the base module statistics.
 */
namespace Flash.Features.Business.HardwareStatistics.Abstractions.Models;

public class PrimerRollerStatistic : HardwareStatistic
{
    public int PrimerRollerUpTime { get; set; }
}
