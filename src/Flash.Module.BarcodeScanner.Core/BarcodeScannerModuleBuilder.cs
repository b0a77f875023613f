/*
 * Creates a BarcodeScannerModule from its settings, building the scanner device through the
 * injected factory.
 */
using Flash.Configuration;
using Flash.DataModel;
using Flash.Driver;
using Talbetra.Flash.Common.Logger;
using Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Abstractions;
using Flash.Module.Common;
using Flash.Storages.Cache.Abstractions;

namespace Flash.Module.BarcodeScanner.Core
{
    public class BarcodeScannerModuleBuilder : ModuleBuilder<BarcodeScannerModule, BarcodeScannerModuleSettings>
    {
        private readonly IBarcodeScannerFactory _barcodeScannerFactory;
        private readonly ICSWLogger _logger;
        private readonly ICacheService _cacheService;

        /// <summary>
        /// The logger and cache service are kept only to pass to each module built.
        /// </summary>
        public BarcodeScannerModuleBuilder(BarcodeScannerModuleSettings settings, IBarcodeScannerFactory barcodeScannerFactory, ITeldedexDependenciesProvider dependency, ICSWLogger logger, ICacheService cacheService)
            : base(settings, dependency)
        {
            _barcodeScannerFactory = barcodeScannerFactory;
            _logger = logger;
            _cacheService = cacheService;
        }

        protected override BarcodeScannerModule Build(BarcodeScannerModuleSettings setting)
        {
            // The settings' ModuleID becomes the module id, and ScannerSetting selects the scanner
            // the factory creates; the new module subscribes to that scanner's events in its
            // constructor.
            int deviceId = setting.ModuleID;
            var scanner = _barcodeScannerFactory.Create(setting.ScannerSetting);
            return new BarcodeScannerModule(deviceId, _logger, _cacheService, scanner);
        }
    }
}
