/*
 * Extends the shared module contract with updates for filter pair usage, LED on/off cycles and LED
 * up time.
 */
using Flash.DataModel.Profile;

namespace Flash.Features.Business.HardwareStatistics.Abstractions;

public interface IImagerStatisticsService : IModulesStatistics
{
    void IncrementFilterUsage(OpticalFilter ledChannel, OpticalFilter cameraChannel);

    void IncrementOnOffLedCycle();

    void UpdateLedUpTime();
}
