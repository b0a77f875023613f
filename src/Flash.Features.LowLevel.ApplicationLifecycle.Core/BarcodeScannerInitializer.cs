/*
 * Initializes the barcode scanner module against the latching error stored in its cached settings.
 * The error is read before Initialize to decide whether a fault must be cleared first, and read
 * again afterwards. If the second value is anything but Success, the module is put into a fault
 * state with that code.
 */
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Configuration;
using Flash.Features.LowLevel.ApplicationLifecycle.Core.Interfaces;
using Flash.Module.BarcodeScanner.Abstractions;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.LowLevel.ApplicationLifecycle.Core
{
    public class BarcodeScannerInitializer : IBarcodeScannerInitializer
    {
        private readonly IBarcodeScannerModule _barcodeScannerModule;
        private readonly ICacheService _cacheService;
        private readonly ICSWLogger _logger;

        public BarcodeScannerInitializer(IHardwareInfo hardwareInfo, ICSWLogger logger, ICacheService cacheService)
        {
            _cacheService = cacheService;
            _barcodeScannerModule = hardwareInfo.BarcodeScannerModule;
            _logger = logger;
        }

        public void PerformInitialization()
        {
            var moduleConfiguration = _cacheService.GetBarcodeScannerModuleSettings();
            var latchingError = (Common.ServiceResponse.ServiceResponseCode)moduleConfiguration.LatchingError;

            _logger.LogInfo($"Start initializing ... {_barcodeScannerModule.Name}, " +
                $"State before initialization - LatchingError: {latchingError}, IsFaulted: {_barcodeScannerModule.IsFaulted}, CurrentState: {_barcodeScannerModule.CurrentState}.");

            // Either condition alone, a stored latching error or a module that reports faulted,
            // triggers ClearFault before Initialize.
            if (latchingError != 0 || _barcodeScannerModule.IsFaulted)
            {
                _barcodeScannerModule.ClearFault();
                _logger.LogInfo($"{_barcodeScannerModule.Name}, Fault cleared.");
            }

            _barcodeScannerModule.Initialize();

            // Settings are read again so that the check uses the latching error present after
            // Initialize, not the value read above.
            moduleConfiguration = _cacheService.GetBarcodeScannerModuleSettings();
            latchingError = (Common.ServiceResponse.ServiceResponseCode)moduleConfiguration.LatchingError;

            if (latchingError != Common.ServiceResponse.ServiceResponseCode.Success)
            {
                _logger.LogInfo($"{_barcodeScannerModule.Name}, Setting state to fault due to latching error");
                // The stored code itself becomes the module's fault code.
                _barcodeScannerModule.SetFault(latchingError);
            }

            _logger.LogInfo($"End initializing ... {_barcodeScannerModule.Name}");
        }
    }
}
