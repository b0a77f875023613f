/*
 * Counts primer roller use on the cached primer roller settings by adding to its up-time. Saving,
 * the calibration date and the usage count come from the base class, which writes under
 * ConfigCacheKey.PrimerRollerModuleSettings.
 */
using Flash.Configuration;
using Flash.Features.Business.HardwareStatistics.Abstractions;
using Flash.Features.Business.HardwareStatistics.Abstractions.Models;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.HardwareStatistics.Core;

internal class PrimerRollerStatisticsService : ModulesStatisticsBase<PrimerRollerModuleSettings>,
    IPrimerRollerStatisticsService
{
    private readonly ICacheService _cache;
    private readonly ICSWLogger _logger;
    protected override PrimerRollerModuleSettings ModuleConfig => _cache.GetPrimerRollerModuleSettings();
    protected override HardwareStatistic HardwareStatistic => ModuleConfig.HardwareStatistic;

    public PrimerRollerStatisticsService(ICacheService cache, IConfigFileSaver configFileSaver, ICSWLogger logger) :
        base(configFileSaver, logger)
    {
        _cache = cache;
        _logger = logger;
        CacheKey = ConfigCacheKey.PrimerRollerModuleSettings;
    }

    /// <summary>
    /// Adds the given amount rather than one per call. For example, calls with 15 and then 30 raise
    /// PrimerRollerUpTime by 45. Nothing is saved until SaveStatistics runs.
    /// </summary>
    public void UpdateUpTime(int minutes)
    {
        _logger.LogDebug("PrimerRoller UpTime changed.");
        ModuleConfig.HardwareStatistic.PrimerRollerUpTime += minutes;
    }
}
