using System;
using Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Abstractions.Settings;

namespace Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Abstractions;

/// <summary>
///     The barcode scanner. Its implementations are devices (Talbetra.Flash.Driver.IDevice) too.
/// </summary>
public interface IBarcodeScanner
{
    /// <summary>
    ///     A barcode was read while scanning.
    /// </summary>
    event EventHandler<string> BarcodeScanned;

    BarcodeScannerSetting Settings { get; }

    void StartScan();

    void StopScan();

    /// <summary>
    ///     The barcodes of the last scan, at most <paramref name="maxCount" />: the upper region's first, then the
    ///     lower region's.
    /// </summary>
    string[] GetScanResult(int maxCount);

    string GetStatus();
}

public interface IBarcodeScannerFactory
{
    /// <summary>
    ///     The scanner the setting's type names.
    /// </summary>
    IBarcodeScanner Create(BarcodeScannerSetting setting);
}

/// <summary>
///     The simulated scanner: it is told which drawer slot it scans and whether a plate is there.
/// </summary>
public interface ISimulatorBarcodeScanner
{
    void SetSlotToScan(int slot);

    void SetShouldScanBarcode(bool shouldScan);
}
