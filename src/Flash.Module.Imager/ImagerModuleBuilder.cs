/*
 * Builds the imager module from the ImagerModuleSettings held in the cache service, and provides
 * the module's helpers. Build creates the camera through the camera factory and the filter arm,
 * completed by ArmBuilder from its axis settings, and the light source through IlluminatorFactory.
 * It then hands these to the module with a new AfCompensationService and LedPowerSelector. Both of
 * these share the builder's cache service and read the imaging settings from it on each call.
 * ImagerModuleDiagnosticInfo groups the arm and LED diagnostics.
 */
using Flash.Common.Services.SystemInfo.Abstractions;
using Flash.Configuration;
using Flash.Driver;
using Flash.Driver.Illuminator;
using Flash.Features.Business.HardwareStatistics.Abstractions;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction;
using Flash.Module.Common;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Utils.Time;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Arm;

namespace Flash.Module.Imager
{
    public class ImagerModuleBuilder : ModuleBuilder<ImagerModule, ImagerModuleSettings>
    {
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly IImagerStatisticsService _statisticsService;
        private readonly ICameraFactory _cameraFactory;
        private readonly ICacheService _cacheService;
        private readonly ICSWLogger _logger;
        private readonly IDelayer _delayer;

        /// <summary>
        /// The imager's settings are its own file (ImagerModuleSettings.json).
        /// </summary>
        public ImagerModuleBuilder(ISystemInformationProvider systemInformationProvider,
            ITeldedexDependenciesProvider dependenciesProvider, IImagerStatisticsService statisticsService,
            ICameraFactory cameraFactory, ICacheService cacheService, ICSWLogger logger, IDelayer delayer)
            : base(cacheService.GetImagerModuleSettings(), dependenciesProvider)
        {
            _systemInformationProvider = systemInformationProvider;
            _statisticsService = statisticsService;
            _cameraFactory = cameraFactory;
            _cacheService = cacheService;
            _logger = logger;
            _delayer = delayer;
        }

        /// <summary>
        /// Each call builds new device objects from the settings given, so two builds give two
        /// separate modules.
        /// </summary>
        protected override ImagerModule Build(ImagerModuleSettings setting)
        {
            var camera = _cameraFactory.Create(setting.CameraSetting);

            var filterArm = new Rotating2DArm(setting.FilterArmSetting, _logger);
            // The arm is completed from its axis settings before the module gets it. A new
            // ArmBuilder is made per build from the shared dependencies provider.
            new ArmBuilder(DependenciesProvider, _cacheService, _logger).Build(filterArm, setting.FilterArmSetting.AxisSetting);

            // The light source gets the shared delayer, as the module also does.
            var lightSource = new IlluminatorFactory(DependenciesProvider, _logger).Create(setting.LightSourceSetting, _delayer);

            // The module ID comes from the settings. The cache service is passed to the module and
            // to both helpers created here.
            return new ImagerModule(setting.ModuleID, camera, filterArm, lightSource, new AfCompensationService(_cacheService),
                _cacheService, _logger, _statisticsService, _systemInformationProvider, new LedPowerSelector(_cacheService), _delayer);
        }
    }

    /// <summary>
    /// The autofocus offset of each camera filter, from the imaging settings.
    /// </summary>
    public class AfCompensationService
    {
        private readonly ICacheService _cacheService;

        public AfCompensationService(ICacheService cacheService)
        {
            _cacheService = cacheService;
        }

        /// <summary>
        /// Reads the imaging settings through the cache on every call rather than holding them,
        /// then looks the filter up in AfCompensations.
        /// </summary>
        public double GetAfCompensation(Flash.DataModel.Profile.OpticalFilter filter)
        {
            return _cacheService.GetImagingSettings().AfCompensations[filter];
        }
    }

    /// <summary>
    /// Chooses the LED powers of the imaging channels.
    /// </summary>
    public interface ILedPowerSelector
    {
        /// <summary>
        /// The relative power (0..1) of the light source for each LED filter.
        /// </summary>
        IReadOnlyDictionary<Flash.DataModel.Profile.OpticalFilter, double> GetOptimalLedPowers(Flash.DataModel.Profile.OpticalFilter[] ledFilters);
    }

    /// <summary>
    /// Carries the filter arm's and the high-power LED's diagnostics on top of the base diagnostic
    /// info.
    /// </summary>
    public class ImagerModuleDiagnosticInfo : Talbetra.Flash.Driver.Diagnostics.DiagnosticInfo
    {
        public Talbetra.Flash.Driver.Diagnostics.ArmDiagnosticInfo OpticalFilterArmDiagnostic { get; set; }

        public Talbetra.Flash.Driver.Diagnostics.HiPowerLedDiagnosticInfo HiPowerLedDiagnostic { get; set; }
    }
}
