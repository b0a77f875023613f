/*
 * Assembles a HandModule from HandModuleSettings. Build creates the three-axis hand arm and the
 * one-axis two-state gripper arm, runs each through ArmBuilder with its own axis setting, and
 * creates the plate-presence and teaching sensors through SensorFactory. It then passes all of
 * them, along with the constructor's logger, cache service, clock and memory cache, to HandModule.
 * The settings and dependencies provider go to the ModuleBuilder base, and Build reuses that
 * DependenciesProvider for both ArmBuilder and SensorFactory.
 */
using Flash.Configuration;
using Flash.Driver;
using Flash.Driver.Sensor;
using Flash.Features.LowLevel.Logging.Abstractions;
using Flash.Module.Common;
using Flash.Storages.Cache.Abstractions;
using Flash.Utils.Time;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Sensor;
using Microsoft.Extensions.Caching.Memory;

namespace Flash.Module.Hand;

public class HandModuleBuilder : ModuleBuilder<HandModule, HandModuleSettings>
{
    /// <summary>
    /// Defaults to true in the constructor and is passed unchanged to HandModule; this builder does
    /// not read it otherwise.
    /// </summary>
    private readonly bool _enableAdvancedHoming;
    private readonly ICSWLogger _logger;
    private readonly ICacheService _cacheService;
    private readonly ISystemClock _systemClock;
    private readonly IMemoryCache _memoryCache;

    public HandModuleBuilder(HandModuleSettings handModuleSettings, ITeldedexDependenciesProvider dependenciesProvider,
        ICSWLogger logger, ICacheService cacheService, ISystemClock systemClock, IMemoryCache memoryCache,
        bool enableAdvancedHoming = true) : base(
        handModuleSettings, dependenciesProvider)
    {
        _logger = logger;
        _cacheService = cacheService;
        _enableAdvancedHoming = enableAdvancedHoming;
        _systemClock = systemClock;
        _memoryCache = memoryCache;
    }

    protected override HandModule Build(HandModuleSettings setting)
    {
        var handArm = new Talbetra.Flash.Driver.Arm.Axis3DArm(setting.ArmSetting, _logger);

        var gripperArm = new Flash.Driver.TwoStateArm.Axis1DTwoStateArm(setting.GripperSetting, _logger);

        var armBuilder = new ArmBuilder(DependenciesProvider, _cacheService, _logger);

        // Both arms go through ArmBuilder before HandModule is constructed, so the module receives
        // arms already handled with their axis settings.
        armBuilder.Build(handArm, setting.ArmSetting.AxisSetting);
        armBuilder.Build(gripperArm, setting.GripperSetting.AxisSetting);

        var sensorFactory = new SensorFactory(DependenciesProvider, _logger);

        var platePresenceSensor = new DetectionSensor(sensorFactory.Create(setting.PlateSensor), _logger);
        var teachingSensor = new DetectionSensor(sensorFactory.Create(setting.TeachingSensor), _logger);

        return new HandModule(setting.ModuleID, handArm, gripperArm, platePresenceSensor, teachingSensor, setting,
            _enableAdvancedHoming, _logger, _cacheService, _systemClock, _memoryCache);
    }
}
