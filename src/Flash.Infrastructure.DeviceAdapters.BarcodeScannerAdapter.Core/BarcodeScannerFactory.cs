/*
 * Creates a new scanner for each call, choosing the implementation from the setting's Type and
 * passing it the whole setting and the factory's logger.
 */
using System;
using Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Abstractions;
using Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Abstractions.Settings;
using Talbetra.Flash.Common.Logger;

namespace Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Core;

internal class BarcodeScannerFactory : IBarcodeScannerFactory
{
    private readonly ICSWLogger _logger;

    public BarcodeScannerFactory(ICSWLogger logger)
    {
        _logger = logger;
    }

    public IBarcodeScanner Create(BarcodeScannerSetting setting)
    {
        // Any Type value other than Simulator or Zebra throws ArgumentOutOfRangeException naming
        // the value.
        return setting.Type switch
        {
            BarcodeScannerType.Simulator => new BarcodeScannerSimulator(setting, _logger),
            BarcodeScannerType.Zebra => new ZebraBarcodeScanner(setting, _logger),
            _ => throw new ArgumentOutOfRangeException(nameof(setting), setting.Type, null)
        };
    }
}
