/*
 * Adds sticky-plate counting and unsigned controller up time and duty-minute updates to the shared
 * contract.
 */
namespace Flash.Features.Business.HardwareStatistics.Abstractions;

public interface IThermocyclerStatisticsService : IModulesStatistics
{
    void IncrementStickyPlateSituationsCount();

    void UpdateControllerUpTime(uint upTime);

    void UpdateTotalDutyMinutes(uint totalDuty);
}
