// Stand-in for the Zebra barcode scanner driver (the Zebra scanner SDK and a scanner on the instrument), which
// are not here: using it reports the scanner as absent. Compiled into Flash.csproj because it implements the
// program's IBarcodeScanner.
using System;
using Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Abstractions;
using Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Abstractions.Settings;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver;

namespace Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Core
{
    internal class ZebraBarcodeScanner : IBarcodeScanner, IDevice
    {
        public ZebraBarcodeScanner(BarcodeScannerSetting settings, ICSWLogger logger)
        {
            Settings = settings;
        }

        public event EventHandler<string> BarcodeScanned { add { } remove { } }

        public BarcodeScannerSetting Settings { get; }

        public void Initialize() => throw Absent();
        public void Shutdown()
        {
        }
        public void StartScan() => throw Absent();
        public void StopScan() => throw Absent();
        public string[] GetScanResult(int maxCount) => throw Absent();
        public string GetStatus() => throw Absent();

        private static Exception Absent() => new InvalidOperationException("Zebra barcode scanner: the scanner is not present");
    }
}
