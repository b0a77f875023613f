/*
 * Counts statistics for one thermocycler, picked by name: sticky-plate situations, controller
 * up-time and total duty minutes, all on settings fetched from the cache. None of these methods
 * save. Each read of ModuleConfig also refreshes the CacheKey that the base class saves under.
 */
using Flash.Configuration;
using Flash.Features.Business.HardwareStatistics.Abstractions;
using Flash.Features.Business.HardwareStatistics.Abstractions.Models;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.HardwareStatistics.Core;

internal class ThermocyclerStatisticsService : ModulesStatisticsBase<TCModuleSettings>, IThermocyclerStatisticsService
{
    private readonly ICacheService _cache;
    private readonly ICSWLogger _logger;
    private readonly string _tcName;
    protected override HardwareStatistic HardwareStatistic => ModuleConfig.HardwareStatistic;

    /// <summary>
    /// The getter has a side effect: it stores the cache key that the name lookup returns. CacheKey
    /// therefore stays null until ModuleConfig is first read.
    /// </summary>
    protected override TCModuleSettings ModuleConfig
    {
        get
        {
            var (instrumentModuleSettings, cacheKey) = _cache.GetThermocyclerModuleSettings(_tcName);
            CacheKey = cacheKey;
            return instrumentModuleSettings;
        }
    }

    public ThermocyclerStatisticsService(string tcName, ICacheService cache, IConfigFileSaver configFileSaver,
        ICSWLogger logger) : base(configFileSaver, logger)
    {
        _tcName = tcName;
        _cache = cache;
        _logger = logger;
    }

    public void IncrementStickyPlateSituationsCount()
    {
        _logger.LogDebug("Sticky plate situation detected, raising counter.");
        ModuleConfig.HardwareStatistic.StickyPlateSituationsCount++;
    }

    /// <summary>
    /// Overwrites with the value reported, unlike the sticky-plate counter, which adds one per
    /// call.
    /// </summary>
    public void UpdateControllerUpTime(uint upTime)
    {
        _logger.LogDebug("Thermocycler UpTime changed.");
        ModuleConfig.HardwareStatistic.ControllerUpTime = upTime;
    }

    public void UpdateTotalDutyMinutes(uint totalDuty)
    {
        _logger.LogDebug("Thermocycler DutyTime changed.");
        // Stored in CyclerSetting, not HardwareStatistic. ResetStatistic does not clear it, and
        // GetHardwareStatistics does not report it.
        ModuleConfig.CyclerSetting.TotalDutyMinutes = totalDuty;
    }
}
