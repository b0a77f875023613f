/*
 * Adds an up time update, given in minutes, to the shared module contract.
 */
namespace Flash.Features.Business.HardwareStatistics.Abstractions;

public interface IPrimerRollerStatisticsService : IModulesStatistics
{
    void UpdateUpTime(int minutes);
}
