/*
 * Handles a MediatR request for a drawer slot whose sensor reading failed, using a barcode scan
 * instead to decide whether a plate is there. It finds the drawer by the request's id, moves the
 * hand to the scan position for the slot and reads the scanner. The answer is true only for a
 * successful read with a non-empty barcode.
 */
using System.Threading;
using System.Threading.Tasks;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.Plates;
using Flash.Features.Business.PlateProcessing.Abstractions;
using Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Abstractions;
using MediatR;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.PlateProcessing.Core;

/// <summary>
/// A drawer slot's plate sensor could not be read: the hand moves the scanner to the slot, and a plate is there
/// when a barcode is read.
/// </summary>
internal sealed class SensorReadErrorHandler : IRequestHandler<SensorReadErrorRequest, bool>
{
    private readonly IHardwareInfo _hardwareInfo;
    private readonly ICSWLogger _logger;

    public SensorReadErrorHandler(IHardwareInfo hardwareInfo, ICSWLogger logger)
    {
        _hardwareInfo = hardwareInfo;
        _logger = logger;
    }

    public Task<bool> Handle(SensorReadErrorRequest request, CancellationToken cancellationToken)
    {
        var drawer = _hardwareInfo.DrawerModules[request.DrawerId];
        var scanner = _hardwareInfo.BarcodeScannerModule;
        var target = new PlatePositionAtDrawer(drawer, request.DrawerSlot);

        // The move has to come before the scan so that the scanner faces the requested slot.
        _hardwareInfo.HandModule.MoveToScan(target);
        // With a simulated scanner, the slot to read is set explicitly before scanning.
        if (scanner.Scanner is ISimulatorBarcodeScanner simulator)
        {
            simulator.SetSlotToScan(request.DrawerSlot);
        }

        bool scanned = scanner.Scan(out string barcode);
        // A successful scan that returns an empty or null barcode still counts as no plate.
        bool platePresent = scanned && !string.IsNullOrEmpty(barcode);
        _logger.LogInfo($"Plate recognition with the barcode scanner, {target}: barcode={barcode}, plate present={platePresent}");
        return Task.FromResult(platePresent);
    }
}
