/*
 * Assembles the instrument's hardware modules from cached settings. The constructor reads the
 * instrument type once and fixes how many drawers, slots per drawer and thermocyclers to create.
 * Build then constructs the hand, imager, primer roller, barcode scanner, drawers and
 * thermocyclers in that order. Each module is made by its own module builder, which gets settings
 * from the cache service plus the shared dependencies provider, logger and delayer. The module
 * properties stay null until Build has run, and each Build call replaces them with newly built
 * instances.
 */
using Flash.Common.Configuration;
using Flash.Features.Business.HardwareStatistics.Abstractions;
using Flash.Features.LowLevel.InstrumentBuilder.Abstractions;
using Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Abstractions;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Talbetra.Flash.Common.Logger;
using Flash.Utils.Time;
using System;
using Flash.Driver;
using Flash.Common.Services.SystemInfo.Abstractions;
using Flash.Module.Hand;
using Flash.Module.Drawer;
using Flash.Module.PrimerRoller;
using Flash.Module.Thermocycler;
using Flash.Module.Thermocycler.FunctionalFeatures;
using Flash.Module.Imager;
using Flash.Configuration;
using Flash.Common.Instrument;
using Flash.Module.BarcodeScanner.Core;
using Flash.DataModel.Modules;
using Microsoft.Extensions.Caching.Memory;


namespace Flash.Features.LowLevel.InstrumentBuilder.Core;

public class InstrumentBuilder : IInstrumentBuilder
{
    /// <summary>
    /// Prefix for the per-drawer slot status key; the drawer index is appended, so drawer 1 reads
    /// "DrawerSlotsStatus1".
    /// </summary>
    private const string DRAWER_SLOTS_STATUS_FILE = "DrawerSlotsStatus";
    private readonly ICSWLogger _logger;
    private readonly ISystemClock _systemClock;
    private readonly IMemoryCache _memoryCache;
    private readonly ICacheService _cacheService;
    private readonly ICameraFactory _cameraFactory;
    private readonly IConfigFileSaver _configFileSaver;
    private readonly IBarcodeScannerFactory _barcodeScannerFactory;
    private readonly IImagerStatisticsService _imagerStatisticService;
    private readonly ITeldedexDependenciesProvider _dependenciesProvider;
    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly IPrimerRollerStatisticsService _primerRollerStatisticsService;
    private readonly IThermocyclerStatisticsServiceSelector _tcStatisticsServiceSelector;
    private readonly IDelayer _delayer;
    private readonly IMessageBus _messageBus;
    /// <summary>
    /// These three counts are fixed once in the constructor from the instrument type. Build sizes
    /// the drawer and thermocycler arrays by them and hands the slot count to every drawer builder.
    /// </summary>
    private readonly int _cyclerCount;
    private readonly int _drawerCount;
    private readonly int _drawerSlotCount;

    public InstrumentBuilder(
        ICSWLogger logger,
        IMemoryCache memoryCache,
        ISystemClock systemClock,
        ICacheService cacheService,
        ICameraFactory cameraFactory,
        IConfigFileSaver configFileSaver,
        IBarcodeScannerFactory barcodeScannerFactory,
        IImagerStatisticsService imagerStatisticService,
        ITeldedexDependenciesProvider dependenciesProvider,
        ISystemInformationProvider systemInformationProvider,
        IPrimerRollerStatisticsService primerRollerStatisticsService,
        IThermocyclerStatisticsServiceSelector tcStatisticsServiceSelector,
        IDelayer delayer,
        IMessageBus messageBus)
    {
        _logger = logger;
        _cacheService = cacheService;
        _systemClock = systemClock;
        _configFileSaver = configFileSaver;
        _dependenciesProvider = dependenciesProvider;
        _barcodeScannerFactory = barcodeScannerFactory;
        _systemInformationProvider = systemInformationProvider;
        _primerRollerStatisticsService = primerRollerStatisticsService;
        _tcStatisticsServiceSelector = tcStatisticsServiceSelector;
        _imagerStatisticService = imagerStatisticService;
        _delayer = delayer;
        _messageBus = messageBus;

        _memoryCache = memoryCache;
        _cameraFactory = cameraFactory;

        // Only the instrument type is used here, and it is read once, so a later change to the
        // cached settings does not alter the counts of an existing builder.
        var instrumentSettings = _cacheService.GetInstrumentSettingsJson();
        switch (instrumentSettings.Type)
        {
            // Metagen: one drawer with a single slot and one thermocycler.
            case InstrumentType.Metagen:
                _drawerCount = 1;
                _drawerSlotCount = 1;
                _cyclerCount = 1;
                break;
            // TCLA: one four-slot drawer and one thermocycler.
            case InstrumentType.TCLA:
                _drawerCount = 1;
                _drawerSlotCount = 4;
                _cyclerCount = 1;
                break;
            // TC384: two four-slot drawers and two thermocyclers, so both loops in Build run
            // twice.
            case InstrumentType.TC384:
                _drawerCount = 2;
                _drawerSlotCount = 4;
                _cyclerCount = 2;
                break;
            // Any other type fails construction, so no builder exists with zero counts; the
            // reported parameter name is "Type".
            default:
                throw new ArgumentOutOfRangeException(nameof(instrumentSettings.Type), "Unrecognized instrument type");
        }
    }

    /// <summary>
    /// Set by Build; null until Build has run.
    /// </summary>
    public BarcodeScannerModule BarcodeScanner { get; private set; }

    public DrawerModule[] Drawers { get; private set; }


    public HandModule Hand { get; private set; }

    public ImagerModule Imager { get; private set; }

    public PrimerRollerModule PrimerRoller { get; private set; }

    public TCModule[] TCModules { get; private set; }

    /// <summary>
    /// Builds the modules in a fixed order and assigns each to its property as soon as it is built.
    /// If a later builder throws, the earlier properties already hold new modules while the later
    /// ones keep their previous values, or null on a first run.
    /// </summary>
    public void Build()
    {
        _logger.LogInfo("All modules build started.");

        HandModuleSettings handSettings = _cacheService.GetHandModuleSettings();
        var handBuilder = new HandModuleBuilder(
                                    handSettings,
                                    _dependenciesProvider,
                                    _logger,
                                    _cacheService,
                                    _systemClock,
                                    _memoryCache,
                                    true);
        Hand = handBuilder.Build();
        _logger.LogInfo("Hand build finished.");

        var imagerBuilder = new ImagerModuleBuilder(
                                        _systemInformationProvider,
                                        _dependenciesProvider,
                                        _imagerStatisticService,
                                        _cameraFactory,
                                        _cacheService,
                                        _logger,
                                        _delayer);
        Imager = imagerBuilder.Build();
        _logger.LogInfo("Imager build finished.");

        PrimerRollerModuleSettings primerRollerSettings = _cacheService.GetPrimerRollerModuleSettings();
        var primerRollerBuilder = new PrimerRollerModuleBuilder(
                                                primerRollerSettings,
                                                _dependenciesProvider,
                                                _logger,
                                                _cacheService,
                                                _primerRollerStatisticsService);
        PrimerRoller = primerRollerBuilder.Build();
        _logger.LogInfo("PrimerRoller build finished.");

        BarcodeScannerModuleSettings barcodeScannerSettings = _cacheService.GetBarcodeScannerModuleSettings();
        var barcodeScannerBuilder = new BarcodeScannerModuleBuilder(
                                                        barcodeScannerSettings,
                                                        _barcodeScannerFactory,
                                                        _dependenciesProvider,
                                                        _logger,
                                                        _cacheService);
        BarcodeScanner = barcodeScannerBuilder.Build();
        _logger.LogInfo("BarcodeScanner build finished.");

        var drawerBuilders = new DrawerModuleBuilder[_drawerCount];
        Drawers = new DrawerModule[_drawerCount];
        for (int i = 0; i < _drawerCount; i++)
        {
            // Module names are the enum name plus a zero-based index, e.g. "Drawer0" and "Drawer1"
            // for TC384. The same index picks the slot status entry, so drawer i and its slot
            // status stay paired.
            var drawerModule = ModuleType.Drawer.ToString() + i;
            // Only the settings part of the returned tuple is used.
            DrawerModuleSettings drawerSettings = _cacheService.GetDrawerModuleSettings(drawerModule).settings;
            DrawerSlotsStatus drawerSlotStatus = _cacheService.GetDrawerSlotsStatus($"{DRAWER_SLOTS_STATUS_FILE}{i}");
            // The illuminator config lookup takes no drawer index, so every drawer gets its config
            // from the same lookup.
            IluminatorConfigJson illuminatorConfig = _cacheService.GetIluminatorConfig();
            drawerBuilders[i] = new DrawerModuleBuilder(
                                        drawerSettings,
                                        drawerSlotStatus,
                                        _dependenciesProvider,
                                        _drawerSlotCount,
                                        illuminatorConfig,
                                        _cacheService,
                                        _logger,
                                        _configFileSaver,
                                        _delayer,
                                        _messageBus);
            Drawers[i] = drawerBuilders[i].Build();
        }
        _logger.LogInfo("Drawers build finished.");

        var tcModuleBuilder = new TCModuleBuilder[_cyclerCount];
        TCModules = new TCModule[_cyclerCount];
        for (int i = 0; i < _cyclerCount; i++)
        {
            // Named like the drawers, e.g. "TC0" and "TC1"; the same name keys both the settings
            // lookup and the statistics service request.
            string tcName = ModuleType.TC.ToString() + i;
            TCModuleSettings tcSettings = _cacheService.GetThermocyclerModuleSettings(tcName).settings;
            // AddNewStatisticService is called for each cycler on every Build, so calling Build
            // again requests a service for the same name again.
            IThermocyclerStatisticsService tcStatisticsService = _tcStatisticsServiceSelector.AddNewStatisticService(tcName);
            var cyclerSettings = tcSettings.CyclerSetting;
            var overundershootSettings = _cacheService.GetOverUndershootSettings();
            // Each cycler gets its own over/undershoot function. It combines the shared
            // over/undershoot settings with that cycler's minimum and maximum temperature and its
            // minimum ambient temperature.
            var overundershoot = new OverUndershootFunction(
                                overundershootSettings,
                                cyclerSettings.MinTemperature,
                                cyclerSettings.MaxTemperature,
                                cyclerSettings.MinAmbientTemperature);
            tcModuleBuilder[i] = new TCModuleBuilder(
                                        tcSettings,
                                        _dependenciesProvider,
                                        _logger,
                                        _cacheService,
                                        overundershoot,
                                        tcStatisticsService,
                                        _delayer);
            TCModules[i] = tcModuleBuilder[i].Build();
        }
        _logger.LogInfo("TCModules build finished.");

        _logger.LogInfo("All modules build finished.");

    }
}
