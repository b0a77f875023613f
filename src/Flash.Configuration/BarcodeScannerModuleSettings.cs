/*
 * Holds the barcode scanner module's ID and its scanner settings as one module config.
 */
using Flash.Common.Configuration;
using Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Abstractions.Settings;

namespace Flash.Configuration
{
    /// <summary>
    /// BarcodeScanner.json: the barcode scanner.
    /// </summary>
    public class BarcodeScannerModuleSettings : ModuleConfigJson<BarcodeScannerModuleSettings>
    {
        public int ModuleID { get; set; }

        /// <summary>
        /// This has no initializer, so it stays null unless something sets it.
        /// </summary>
        public ZebraScannerSetting ScannerSetting { get; set; }
    }
}
