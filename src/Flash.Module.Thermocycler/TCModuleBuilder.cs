/*
 * Assembles a TCModule from TCModuleSettings. The constructor keeps the logger, cache,
 * over/undershoot function, statistics service and delayer. Build then creates the hardware parts
 * from the setting and passes them, with those services, to the TCModule constructor. The clamper
 * is an Axis1DArm on the Z axis. The thermo controller and plate sensor come from factories fed by
 * the dependencies provider.
 */
using Flash.Configuration;
using Flash.Driver;
using Flash.Driver.Sensor;
using Flash.Driver.ThermoController;
using Flash.Features.Business.HardwareStatistics.Abstractions;
using Flash.Module.Common;
using Flash.Module.Thermocycler.FunctionalFeatures;
using Flash.Storages.Cache.Abstractions;
using Flash.Utils.Time;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.Sensor;

namespace Flash.Module.Thermocycler;

public class TCModuleBuilder : ModuleBuilder<TCModule, TCModuleSettings>
{
    private readonly ICSWLogger _logger;
    private readonly ICacheService _cacheService;
    private readonly IOverUndershootFunction _overUndershootFunction;
    private readonly IThermocyclerStatisticsService _statisticService;
    private readonly IDelayer _delayer;

    public TCModuleBuilder(TCModuleSettings settings,
        ITeldedexDependenciesProvider dependenciesProvider,
        ICSWLogger logger,
        ICacheService cacheService,
        IOverUndershootFunction overUndershootFunction,
        IThermocyclerStatisticsService statisticService,
        IDelayer delayer) : base(
        settings,
        dependenciesProvider)
    {
        _logger = logger;
        _cacheService = cacheService;
        _overUndershootFunction = overUndershootFunction;
        _statisticService = statisticService;
        _delayer = delayer;
    }

    /// <summary>
    /// The over/undershoot function given to the module is the shared instance received in the
    /// constructor. It is not derived from this setting's CyclerSetting.
    /// </summary>
    protected override TCModule Build(TCModuleSettings setting)
    {
        var clamperArm = new Axis1DArm(
            setting.ClamperSetting,
            ArmAxes.Z,
            _logger);

        var armBuilder = new ArmBuilder(DependenciesProvider, _cacheService, _logger);
        // The arm object is created first and then passed here together with its AxisSetting.
        armBuilder.Build(clamperArm, setting.ClamperSetting.AxisSetting);

        var cyclerFactory = new ThermoControllerFactory(DependenciesProvider, _logger);
        var thermocycler = cyclerFactory.Create(setting.CyclerSetting);

        var sensorFactory = new SensorFactory(DependenciesProvider, _logger);
        // The raw sensor from the factory is wrapped in a DetectionSensor before the module gets
        // it.
        var detectionSensor = new DetectionSensor(sensorFactory.Create(setting.PlateSensor), _logger);

        return new TCModule(
            setting.ModuleID,
            thermocycler,
            clamperArm,
            detectionSensor,
            _statisticService,
            _overUndershootFunction,
            _logger,
            _cacheService,
            _delayer);
    }
}
