/*
 * Shared base for the module statistics services. A subclass supplies the cached settings object
 * and its HardwareStatistic, and sets CacheKey. The base writes those settings with retries, and
 * updates the calibration date and usage count, saving them by default.
 */
using Flash.Common.Configuration;
using Flash.Features.Business.HardwareStatistics.Abstractions;
using Flash.Features.Business.HardwareStatistics.Abstractions.Models;
using Flash.Storages.Cache.Abstractions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.HardwareStatistics.Core;

public abstract class ModulesStatisticsBase<TConfig> : IModulesStatistics where TConfig : ModuleConfigJson<TConfig>, new()
{
    /// <summary>
    /// Stays null until a subclass sets it. The imager and primer roller set it in their
    /// constructor, and the thermocycler sets it whenever ModuleConfig is read.
    /// </summary>
    protected ConfigCacheKey? CacheKey;
    private readonly IConfigFileSaver _configFileSaver;
    private readonly ICSWLogger _logger;

    protected abstract HardwareStatistic HardwareStatistic { get; }
    protected abstract TConfig ModuleConfig { get; }
    
    protected ModulesStatisticsBase(IConfigFileSaver configFileSaver, ICSWLogger logger)
    {
        _configFileSaver = configFileSaver;
        _logger = logger;
    }
    
    public void SaveStatistics()
    {
        // ModuleConfig is read before CacheKey is checked. For the thermocycler that read is what
        // fills CacheKey, so swapping the two checks would throw on a first save.
        if (ModuleConfig == null) throw new ArgumentNullException(nameof(ModuleConfig));
        if (!CacheKey.HasValue) throw new ArgumentNullException(nameof(CacheKey));
        var attempt = 1;
        while (true)
        {
            try
            {
                _logger.LogDebug($"Saving hardware statistics of {CacheKey}, attempt {attempt}.");
                var path = _configFileSaver.SavePartial(ModuleConfig, CacheKey.Value).filePath;
                _logger.LogInfo($"Saved hardware statistic of {CacheKey}, file: {path}, attempt {attempt}.");
                break;
            }
            catch (Exception e)
            {
                _logger.LogWarn($"Problem with saving hardware statistic of {CacheKey}, attempt {attempt}, ({e.GetType().Name}): {e.Message}.");
                // Gives up after seven attempts. Between failures it blocks the calling thread for
                // 20, 40, 60, 80, 100 and then 120 ms, 420 ms in total. The seventh failure is
                // logged and rethrown.
                if (attempt > 6)
                {
                    _logger.LogError($"Problem with saving hardware statistic of {CacheKey}. Max attempt reached.", e);
                    throw;
                }
                Thread.Sleep(20 * attempt);
                attempt++;
            }
        }

    }
    
    public void UpdateCalibrationDate(bool saveConfig = true)
    {
        if (HardwareStatistic == null) throw new ArgumentNullException(nameof(HardwareStatistic));
        _logger.LogDebug($"Calibration detected, set LastCalibration UTC date. ");
        // Stores only the UTC date, with the time of day cut to midnight.
        HardwareStatistic.LastCalibrationDate = DateTime.UtcNow.Date;
        if (saveConfig)
            SaveStatistics();
    }

    /// <summary>
    /// Passing saveConfig false lets a caller batch several changes and call SaveStatistics once.
    /// </summary>
    public void IncrementModuleUsageCount(bool saveConfig = true)
    {
        if (HardwareStatistic == null) throw new ArgumentNullException(nameof(HardwareStatistic));
        _logger.LogDebug("Updating module usage.");
        HardwareStatistic.ModuleUsageCount++;
        if (saveConfig)
            SaveStatistics();
    }
}
