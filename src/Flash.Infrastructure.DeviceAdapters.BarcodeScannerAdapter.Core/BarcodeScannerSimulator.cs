using System;
using System.Linq;
using Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Abstractions;
using Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Abstractions.Settings;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver;

namespace Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Core;

/// <summary>
///     The barcode scanner of the simulated instrument: a scan reads the barcode the simulation file
///     (<see cref="PlateSimulation" />) puts in the slot it was set to, when it was told a plate is there. The slot
///     does not say its drawer: the first drawer with a plate in that slot is read.
/// </summary>
internal class BarcodeScannerSimulator : IBarcodeScanner, IDevice, ISimulatorBarcodeScanner, ISimulatedDevice
{
    private static readonly DeviceType[] Drawers = { DeviceType.Drawer1, DeviceType.Drawer2 };

    private readonly ICSWLogger _logger;
    private int _slot;
    private bool _shouldScan = true;
    private string _lastBarcode;

    public BarcodeScannerSimulator(BarcodeScannerSetting settings, ICSWLogger logger)
    {
        Settings = settings;
        _logger = logger;
    }

    public event EventHandler<string> BarcodeScanned;

    public BarcodeScannerSetting Settings { get; }

    public bool IsSimulatedDevice => true;

    public void Initialize()
    {
    }

    public void Shutdown()
    {
    }

    public void SetSlotToScan(int slot) => _slot = slot;

    public void SetShouldScanBarcode(bool shouldScan) => _shouldScan = shouldScan;

    public void StartScan()
    {
        _lastBarcode = null;
        if (_shouldScan)
        {
            foreach (var drawer in Drawers)
            {
                _lastBarcode ??= PlateSimulation.GetBarcode(drawer, _slot);
            }
        }

        _logger.LogInfo($"Simulated barcode scanner, slot={_slot} barcode={_lastBarcode ?? "none"}");
        if (_lastBarcode != null)
        {
            BarcodeScanned?.Invoke(this, _lastBarcode);
        }
    }

    public void StopScan()
    {
    }

    public string[] GetScanResult(int maxCount) =>
        _lastBarcode == null ? Array.Empty<string>() : new[] { _lastBarcode, _lastBarcode }.Take(maxCount).ToArray();

    public string GetStatus() => "simulated scanner ready";
}
