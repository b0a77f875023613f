/*
 * Resets and reports per-module hardware statistics that live in the cached module settings.
 * ResetStatistic picks the counters that belong to the module's type, zeroes them on the cached
 * settings object and writes that object back with SavePartial. GetHardwareStatistics first makes
 * the imager, primer roller and thermocycler statistics services save their in-memory counters. It
 * then reads the same cached settings into a HardwareStatisticCollection, adds a second
 * thermocycler and drawer only for the FlashDuo instrument type, and ends with the plates-run
 * count.
 */
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.Modules;
using Flash.Features.Business.HardwareStatistics.Abstractions;
using Flash.Features.Business.HardwareStatistics.Abstractions.Models;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;

namespace Flash.Features.Business.HardwareStatistics.Core;

internal class HardwareStatisticsService : IHardwareStatisticsService
{
    private readonly IModulesAccessor _modulesAccessor;
    private readonly ICacheService _cacheService;
    private readonly IConfigFileSaver _configFileSaver;
    private readonly IImagerStatisticsService _imagerStatisticsService;
    private readonly IPrimerRollerStatisticsService _primerRollerStatisticsService;
    private readonly IThermocyclerStatisticsServiceSelector _thermocyclerStatisticsServiceSelector;
    private readonly IPlatesRunStatisticsService _platesRunStatisticsService;
        
    public HardwareStatisticsService(
        ICacheService cacheService,
        IHardwareInfo hardwareInfo,
        IConfigFileSaver configFileSaver,
        IImagerStatisticsService imagerStatisticsService,
        IPrimerRollerStatisticsService primerRollerStatisticsService,
        IThermocyclerStatisticsServiceSelector thermocyclerStatisticsServiceSelector,
        IPlatesRunStatisticsService platesRunStatisticsService)
    {
        // The IHardwareInfo argument is kept only as an IModulesAccessor, because this class uses
        // it only to look up module names.
        _modulesAccessor = hardwareInfo;
        _cacheService = cacheService;
        _configFileSaver = configFileSaver;
        _imagerStatisticsService = imagerStatisticsService;
        _primerRollerStatisticsService = primerRollerStatisticsService;
        _thermocyclerStatisticsServiceSelector = thermocyclerStatisticsServiceSelector;
        _platesRunStatisticsService = platesRunStatisticsService;
    }

    /// <summary>
    /// Drawer and Hand reset only ErrorCounter. The other types also clear usage counts and the
    /// calibration date. Thermocycler ControllerUpTime and duty minutes are left untouched here.
    /// </summary>
    public void ResetStatistic(IModule module)
    {
        switch (module.ModuleType)
        {
            case ModuleType.Drawer:
                // Drawer and thermocycler settings are looked up by module name and come back with
                // their own cache key, which SavePartial needs. Hand, primer roller and imager use
                // a fixed ConfigCacheKey.
                var (drawerModuleSettings, drawerConfigCache) = _cacheService.GetDrawerModuleSettings(module.Name);
                drawerModuleSettings.HardwareStatistic.ErrorCounter = 0;
                _configFileSaver.SavePartial(drawerModuleSettings, drawerConfigCache);
                break;
            case ModuleType.Hand:
                var handModuleSettings = _cacheService.GetHandModuleSettings();
                handModuleSettings.HardwareStatistic.ErrorCounter = 0;
                _configFileSaver.SavePartial(handModuleSettings, ConfigCacheKey.HandModuleSettings);
                break;
            case ModuleType.PrimerRoller:
                var primerRollerModuleSettings = _cacheService.GetPrimerRollerModuleSettings();
                primerRollerModuleSettings.HardwareStatistic.ModuleUsageCount = 0;
                primerRollerModuleSettings.HardwareStatistic.PrimerRollerUpTime = 0;
                primerRollerModuleSettings.HardwareStatistic.LastCalibrationDate = null;
                primerRollerModuleSettings.HardwareStatistic.ErrorCounter = 0;
                _configFileSaver.SavePartial(primerRollerModuleSettings, ConfigCacheKey.PrimerRollerModuleSettings);
                break;
            case ModuleType.Thermocycler:
                var (thermoCyclerModuleSettings, thermoCyclerConfigCache) = _cacheService.GetThermocyclerModuleSettings(module.Name);
                thermoCyclerModuleSettings.HardwareStatistic.ModuleUsageCount = 0;
                thermoCyclerModuleSettings.HardwareStatistic.StickyPlateSituationsCount = 0;
                thermoCyclerModuleSettings.HardwareStatistic.LastCalibrationDate = null;
                thermoCyclerModuleSettings.HardwareStatistic.ErrorCounter = 0;
                _configFileSaver.SavePartial(thermoCyclerModuleSettings, thermoCyclerConfigCache);
                break;
            case ModuleType.Imager:
                var imagerModuleSettings = _cacheService.GetImagerModuleSettings();
                imagerModuleSettings.HardwareStatistic.ModuleUsageCount = 0;
                imagerModuleSettings.HardwareStatistic.IlluminatorUpTime = 0;
                imagerModuleSettings.HardwareStatistic.IlluminatorOnOffCycles = 0;
                // The filter wheel counters are reset by putting fresh FilterWheelStatistic
                // objects in place, not by zeroing each colour.
                imagerModuleSettings.HardwareStatistic.LedFilterWheelUsage = new FilterWheelStatistic();
                imagerModuleSettings.HardwareStatistic.CameraFilterWheelUsage = new FilterWheelStatistic();
                imagerModuleSettings.HardwareStatistic.LastCalibrationDate = null;
                imagerModuleSettings.HardwareStatistic.ErrorCounter = 0;
                _configFileSaver.SavePartial(imagerModuleSettings, ConfigCacheKey.ImagerModuleSettings);
                break;
            default:
                // Any other module type throws before anything is changed or saved.
                throw new ArgumentException($"Invalid module type: {module.ModuleType}");
        }
    }

    public HardwareStatisticCollection GetHardwareStatistics()
    {
        // The statistics services increment counters on the cached settings without saving them.
        // These calls write those counters to file before they are reported. A save that still
        // fails after its retries throws and aborts the whole call.
        _imagerStatisticsService.SaveStatistics();
        _primerRollerStatisticsService.SaveStatistics();

        var collection = new HardwareStatisticCollection
        {
            PrimerRollerStatistic = new HardwareStatisticWithModuleName
            {
                ModuleName = _modulesAccessor.PrimerRollerModule.Name,
                HardwareStatistic = _cacheService.GetPrimerRollerModuleSettings().HardwareStatistic
            },
            ImagerStatistic = new HardwareStatisticWithModuleName
            {
                ModuleName = _modulesAccessor.ImagerModule.Name,
                HardwareStatistic = _cacheService.GetImagerModuleSettings().HardwareStatistic
            }
        };

        // The first entry of ThermoCyclerModules is treated as thermocycler 0. First() throws on
        // an empty list. The indexer throws KeyNotFoundException if no service was registered for
        // that name through AddNewStatisticService.
        var firstTcName = _modulesAccessor.ThermoCyclerModules.First().Name;
        _thermocyclerStatisticsServiceSelector.TcStatisticsServices[firstTcName].SaveStatistics();
        
        collection.Thermocycler0Statistic = new HardwareStatisticWithModuleName
        {
            ModuleName = firstTcName,
            HardwareStatistic = _cacheService.GetThermocyclerModuleSettings(firstTcName).Item1.HardwareStatistic
        };
        
        // Drawers carry only an error counter, so they are reported with the error-only statistic
        // type.
        var firstDrawerModuleName = _modulesAccessor.DrawerModules.First().Name;
        collection.Drawer0Statistic = new HardwareErrorStatisticWithModuleName
        {
            ModuleName = firstDrawerModuleName,
            ErrorCounter = _cacheService.GetDrawerModuleSettings(firstDrawerModuleName).Item1.HardwareStatistic.ErrorCounter
        };
        
        var handModuleName = _modulesAccessor.HandModule.Name;
        collection.HandStatistic = new HardwareErrorStatisticWithModuleName
        {
            ModuleName = handModuleName,
            ErrorCounter = _cacheService.GetHandModuleSettings().HardwareStatistic.ErrorCounter
        };

        // Only FlashDuo fills Thermocycler1Statistic and Drawer1Statistic. For any other type both
        // stay unset. Last() is taken as the second module, so with a single entry it would name
        // the same module as First().
        if (_cacheService.GetInstrumentSettingsJson().Type == Common.Instrument.InstrumentType.FlashDuo)
        {
            var secondTcName = _modulesAccessor.ThermoCyclerModules.Last().Name;
            _thermocyclerStatisticsServiceSelector.TcStatisticsServices[secondTcName].SaveStatistics();
        
            collection.Thermocycler1Statistic = new HardwareStatisticWithModuleName
            {
                ModuleName = secondTcName,
                HardwareStatistic = _cacheService.GetThermocyclerModuleSettings(secondTcName).Item1.HardwareStatistic
            };
            var secondDrawerModuleName = _modulesAccessor.DrawerModules.Last().Name;
            collection.Drawer1Statistic = new HardwareErrorStatisticWithModuleName
            {
                ModuleName = secondDrawerModuleName,
                ErrorCounter = _cacheService.GetDrawerModuleSettings(secondDrawerModuleName).Item1.HardwareStatistic.ErrorCounter
            };
        }

        // This read goes through the plates-run service's lock, so it does not interleave with a
        // concurrent increment and save.
        collection.PlatesRunCount = _platesRunStatisticsService.GetPlatesRunStatistic();

        return collection;
    }
}
