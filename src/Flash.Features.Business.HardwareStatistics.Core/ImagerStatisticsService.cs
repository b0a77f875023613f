/*
 * Counts imager wear on the cached imager settings: filter wheel use per colour on the LED and
 * camera side, illuminator up-time and illuminator on/off cycles. None of these methods save. The
 * counters are written by the inherited SaveStatistics under ConfigCacheKey.ImagerModuleSettings.
 */
using Flash.Configuration;
using Flash.DataModel.Profile;
using Flash.Features.Business.HardwareStatistics.Abstractions;
using Flash.Features.Business.HardwareStatistics.Abstractions.Models;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.HardwareStatistics.Core;

internal class ImagerStatisticsService : ModulesStatisticsBase<ImagerModuleSettings>, IImagerStatisticsService
{
    private readonly ICSWLogger _logger;
    
    private readonly ICacheService _cache;
    /// <summary>
    /// Read from the cache on every access rather than stored in a field, so each increment acts on
    /// the object the cache returns at that moment.
    /// </summary>
    protected override ImagerModuleSettings ModuleConfig => _cache.GetImagerModuleSettings();
    protected override HardwareStatistic HardwareStatistic => ModuleConfig.HardwareStatistic;

    public ImagerStatisticsService(ICSWLogger logger, ICacheService cache, IConfigFileSaver configFileSaver) : base(configFileSaver, logger)
    {
        _logger = logger;
        _cache = cache;
        // CacheKey must be set here, because SaveStatistics throws while it is null.
        CacheKey = ConfigCacheKey.ImagerModuleSettings;
    }

    /// <summary>
    /// Counts one use on each wheel. For example, (Green, Red) raises LedFilterWheelUsage.Green and
    /// CameraFilterWheelUsage.Red by 1 each.
    /// </summary>
    public void IncrementFilterUsage(OpticalFilter ledChannel, OpticalFilter cameraChannel)
    {
        _logger.LogDebug("OpticalFilter change detected, raising counter.");
        UpdateStatisticOfSelectedChannel(ledChannel,  ModuleConfig.HardwareStatistic.LedFilterWheelUsage);
        UpdateStatisticOfSelectedChannel(cameraChannel,  ModuleConfig.HardwareStatistic.CameraFilterWheelUsage);
    }
    
    public void UpdateLedUpTime()
    {
        _logger.LogDebug("PowerLed UpTime changed.");
        // Adds exactly one unit per call, whatever time has passed, so the caller decides how
        // often to call it.
        ModuleConfig.HardwareStatistic.IlluminatorUpTime++;
    }

    public void IncrementOnOffLedCycle()
    {
        _logger.LogDebug("PowerLED OnOffCycles detected, raising counter.");
        ModuleConfig.HardwareStatistic.IlluminatorOnOffCycles++;
    }

    /// <summary>
    /// Empty, or any value not listed, leaves every counter unchanged.
    /// </summary>
    private static void UpdateStatisticOfSelectedChannel(OpticalFilter channel, FilterWheelStatistic filterStatistics)
    {
        switch (channel)
        {
            case OpticalFilter.Green:
                filterStatistics.Green++;
                break;
            case OpticalFilter.Orange:
                filterStatistics.Orange++;
                break;
            case OpticalFilter.Yellow:
                filterStatistics.Yellow++;
                break;
            case OpticalFilter.Red:
                filterStatistics.Red++;
                break;
            case OpticalFilter.Crimson:
                filterStatistics.Crimson++;
                break;
            case OpticalFilter.FarRed:
                filterStatistics.FarRed++;
                break;
            case OpticalFilter.Empty:
                break;
        }
    }
}
