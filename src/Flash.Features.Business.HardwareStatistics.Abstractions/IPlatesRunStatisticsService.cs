/*
 * Contract for incrementing the plate run count and reading it back.
 */
namespace Flash.Features.Business.HardwareStatistics.Abstractions;

public interface IPlatesRunStatisticsService
{
    void IncreaseAndSavePlateRunCount();

    int GetPlatesRunStatistic();
}
