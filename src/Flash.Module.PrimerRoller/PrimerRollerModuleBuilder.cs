/*
 * Builds the primer/roller module from its settings. One ArmBuilder completes the fill arm (on
 * Axis1), the pressure arm and the roller arm, each from its own axis settings, in that order. The
 * plate sensor is made by SensorFactory and wrapped in a DetectionSensor. The roller exchange
 * settings are read from the cache once, at build time, and passed to the module with the
 * settings.
 */
using Flash.Configuration;
using Flash.Driver;
using Flash.Driver.PressureArm;
using Flash.Driver.Sensor;
using Flash.Driver.TwoStateArm;
using Flash.Features.Business.HardwareStatistics.Abstractions;
using Flash.Module.Common;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.Sensor;

namespace Flash.Module.PrimerRoller
{
    public class PrimerRollerModuleBuilder : ModuleBuilder<PrimerRollerModule, PrimerRollerModuleSettings>
    {
        private readonly ICSWLogger _logger;
        private readonly ICacheService _cacheService;
        private readonly IPrimerRollerStatisticsService _statisticsService;

        public PrimerRollerModuleBuilder(PrimerRollerModuleSettings settings, ITeldedexDependenciesProvider dependenciesProvider,
            ICSWLogger logger, ICacheService cacheService, IPrimerRollerStatisticsService statisticsService)
            : base(settings, dependenciesProvider)
        {
            _logger = logger;
            _cacheService = cacheService;
            _statisticsService = statisticsService;
        }

        protected override PrimerRollerModule Build(PrimerRollerModuleSettings setting)
        {
            // A single ArmBuilder serves all three arms, sharing the dependencies provider, the
            // cache and the logger.
            var armBuilder = new ArmBuilder(DependenciesProvider, _cacheService, _logger);

            var fillArm = new Axis1DMultiTargetArm(setting.FillSetting, ArmAxes.Axis1, _logger);
            // Each arm is constructed and then completed from its AxisSetting before it goes to
            // the module.
            armBuilder.Build(fillArm, setting.FillSetting.AxisSetting);

            var pressureArm = new Axis1DPressureArm(setting.PressureSetting, _logger);
            armBuilder.Build(pressureArm, setting.PressureSetting.AxisSetting);

            var rollerArm = new Axis1DTwoStateArm(setting.RollerSetting, _logger);
            armBuilder.Build(rollerArm, setting.RollerSetting.AxisSetting);

            var sensorFactory = new SensorFactory(DependenciesProvider, _logger);
            // The factory's sensor is wrapped in a DetectionSensor, the type whose ErrorOccurred
            // event the module subscribes to.
            var plateSensor = new DetectionSensor(sensorFactory.Create(setting.PlateSensor), _logger);

            // The roller exchange settings are read from the cache at this moment, so a later
            // change reaches only a module built afterwards.
            return new PrimerRollerModule(setting.ModuleID, fillArm, pressureArm, rollerArm, plateSensor, setting,
                _cacheService.GetRollerExchangeSettings(), _statisticsService, _logger, _cacheService);
        }
    }
}
