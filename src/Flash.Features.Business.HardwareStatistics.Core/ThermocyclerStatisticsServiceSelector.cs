/*
 * Creates one ThermocyclerStatisticsService per thermocycler name, each sharing the selector's
 * cache, saver and logger. The services are exposed in a dictionary keyed by name, which
 * HardwareStatisticsService indexes to save a given thermocycler's counters.
 */
using Flash.Features.Business.HardwareStatistics.Abstractions;
using Flash.Storages.Cache.Abstractions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.HardwareStatistics.Core;

internal class ThermocyclerStatisticsServiceSelector : IThermocyclerStatisticsServiceSelector
{
    private readonly ICacheService _cacheService;
    private readonly IConfigFileSaver _configFileSaver;
    private readonly ICSWLogger _logger;

    /// <summary>
    /// Sized for two thermocyclers at first. The dictionary grows if more are added.
    /// </summary>
    public Dictionary<string, IThermocyclerStatisticsService> TcStatisticsServices { get; } = new(2);

    public ThermocyclerStatisticsServiceSelector(
        ICacheService cacheService,
        IConfigFileSaver configFileSaver,
        ICSWLogger logger)
    {
        _cacheService = cacheService;
        _configFileSaver = configFileSaver;
        _logger = logger;
    }

    public IThermocyclerStatisticsService AddNewStatisticService(string tcName)
    {
        var thermocyclerStatisticsService = new ThermocyclerStatisticsService(tcName,_cacheService,_configFileSaver,_logger);
        // Dictionary.Add throws ArgumentException for a name that is already registered, so each
        // name can be added only once.
        TcStatisticsServices.Add(tcName, thermocyclerStatisticsService);
        return thermocyclerStatisticsService;
    }
}
