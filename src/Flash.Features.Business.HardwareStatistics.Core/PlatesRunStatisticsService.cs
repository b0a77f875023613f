/*
 * Keeps the count of plates run in the cached plates-run settings. Both increment-and-save and
 * read run under the same instance lock, so concurrent callers cannot interleave the read,
 * increment and save steps.
 */
using Flash.Configuration;
using Flash.Features.Business.HardwareStatistics.Abstractions;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;

namespace Flash.Features.Business.HardwareStatistics.Core;

public class PlatesRunStatisticsService: IPlatesRunStatisticsService
{
    private readonly ICacheService _cacheService;
    private readonly IConfigFileSaver _configFileSaver;
    /// <summary>
    /// The lock is per instance, so it orders callers of the same service object only.
    /// </summary>
    private readonly object _locker = new();
    
    public PlatesRunStatisticsService(ICacheService cacheService, IConfigFileSaver configFileSaver)
    {
        _cacheService = cacheService;
        _configFileSaver = configFileSaver;
    }
    
    public void IncreaseAndSavePlateRunCount()
    {
        lock (_locker)
        {
            var platesRun = _cacheService.GetPlatesRun();
            platesRun.PlatesRunCount++;
            _configFileSaver.Save(platesRun, ConfigCacheKey.PlatesRun);
        }
    }

    public int GetPlatesRunStatistic()
    {
        lock (_locker)
        {
            return _cacheService.GetPlatesRun().PlatesRunCount;
        }
    }
}
