/*
 * Shared contract for module statistics services; both update methods take an optional flag that
 * defaults to true.
 */
namespace Flash.Features.Business.HardwareStatistics.Abstractions;

public interface IModulesStatistics
{
    void SaveStatistics();

    void UpdateCalibrationDate(bool saveConfig = true);

    void IncrementModuleUsageCount(bool saveConfig = true);
}
