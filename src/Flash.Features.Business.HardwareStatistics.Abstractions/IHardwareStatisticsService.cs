/*
 * Contract for resetting one module's statistics and reading every module's statistics back as one
 * collection.
 */
using Flash.DataModel.Modules;
using Flash.Features.Business.HardwareStatistics.Abstractions.Models;

namespace Flash.Features.Business.HardwareStatistics.Abstractions;

public interface IHardwareStatisticsService
{
    void ResetStatistic(IModule module);

    HardwareStatisticCollection GetHardwareStatistics();
}
