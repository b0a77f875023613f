/*
 * Scans each slot of one drawer for plate barcodes and top seals, and stores per-slot results on
 * the task. RunAsync books the hand, drawer and scanner modules, then sweeps the slots on a
 * background task in a direction chosen from the hand's X position. For each slot, GetBarcode
 * checks the slot status and DoScan moves the hand and reads the barcode. Thermocycler calibration
 * plate barcodes get a "_1"/"_2" suffix. Results are sorted by slot and published, and the modules
 * released, even when the sweep throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Flash.Common.Coordinate;
using Flash.Common.ServiceResponse;
using System.Text.RegularExpressions;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.DataModel.Tasks;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Sensor;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Abstractions;
using Flash.Module.BarcodeScanner.Abstractions;
using Flash.Module.Drawer;
using Flash.Module.Hand;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Storages.PlateStore.Abstractions;
using Flash.Storages.Cache.Abstractions;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ScanBarcodeCommand
{
    public class ScanBarcodeCommand : CommandBase<ScanBarcodeTask, ICommandNotifier>, ICommand
    {
        private readonly IBarcodeScannerModule _barcodeScannerModule;
        private readonly IBarcodesTracker _barcodesTracker;
        private readonly IDrawerModule _drawerModule;
        private readonly IHandModule _handModule;
        /// <summary>
        /// Barcode pattern of the cycler cartridge labware, read from the cache once at
        /// construction; used to recognise calibration plates.
        /// </summary>
        private readonly string _cyclerCartridgeRegex;
        private readonly int _slotCount;
        /// <summary>
        /// Raw calibration plate barcodes seen by this command instance; it is never cleared, so
        /// suffix numbering counts every scan this instance makes.
        /// </summary>
        private readonly List<string> _currentDrawerCalibrationPlatesCounter = new List<string>();

        public ScanBarcodeCommand(
            IHandModule handModule,
            IBarcodeScannerModule barcodeScannerModule,
            ScanBarcodeTask task,
            IDrawerModule drawerModule,
            ICommandNotifier taskStateChangeInvokee,
            IBarcodesTracker barcodesTracker,
            ICacheService cacheService,
            ICSWLogger logger)
            : base(task, taskStateChangeInvokee, logger)
        {
            _handModule = handModule;
            _drawerModule = drawerModule;
            _barcodesTracker = barcodesTracker;
            _barcodeScannerModule = barcodeScannerModule;
            _cyclerCartridgeRegex = cacheService.GetCyclerCartridgeLabware().BarcodePattern;
            _slotCount = drawerModule.SlotCount;
        }

        /// <summary>
        /// Drawer name, used as the prefix of log messages.
        /// </summary>
        private string ModuleSection => _drawerModule.Name;

        public Task RunAsync()
        {
            // The modules are booked before the background task starts and released in its finally
            // block, so they stay booked even if the sweep fails.
            _handModule.BookedBy = this;
            _drawerModule.BookedBy = this;
            _barcodeScannerModule.BookedBy = this;

            NotifyTaskStart();

            return Task.Run(() =>
            {
                List<ScanBarcodeResult> results = new List<ScanBarcodeResult>();

                try
                {
                    SelectScanningDirection(out var drawerSlot, out var scanFromLeftToRight);

                    // The slot moves by +1 or -1 each pass, so the loop ends once it steps past
                    // either end of the drawer.
                    while (drawerSlot >= 0 && drawerSlot < _slotCount)
                    {
                        _logger.LogInfo($"D{CommandTask.DrawerID}S{drawerSlot}, slot scan started. Plate presence (ToF): {CommandTask.PlatesPresence[drawerSlot]}");

                        var scanResponseCode = ServiceResponseCode.NoError;
                        var scanResponseFromTopSeal = ServiceResponseCode.NoError;
                        string barcode = null;
                        bool? topSealExist = null;

                        // A faulted scanner skips the scan, and its error code becomes this slot's
                        // result code.
                        if (_barcodeScannerModule.IsFaulted)
                        {
                            _logger.LogWarn($"D{CommandTask.DrawerID}S{drawerSlot} don't scan because scanner is faulted.");
                            scanResponseCode = _barcodeScannerModule.ErrorCode;
                        }
                        else
                        {
                            barcode = GetBarcode(drawerSlot, out scanResponseCode);
                        }

                        if (IsTcCalibrationPlateBarcode(barcode))
                        {
                            barcode = AdjustBarcodeOfTcCalibrationPlate(barcode);
                        }

                        var isBarcodeScanned = !string.IsNullOrEmpty(barcode);

                        var isPlateExistenceAtTof = CommandTask.PlatesPresence[drawerSlot];

                        // A slot counts as occupied if ToF saw a plate or a barcode was read; a
                        // read barcode alone marks the slot present for the checks below.
                        if (isBarcodeScanned || isPlateExistenceAtTof)
                        {
                            CommandTask.PlatesPresence[drawerSlot] = true;

                            topSealExist = _drawerModule.IsTopSealExist(drawerSlot, out scanResponseFromTopSeal);
                            // A seal check error or an undetermined answer leaves topSealExist
                            // null; the error code is kept for the merge below.
                            if (scanResponseFromTopSeal != ServiceResponseCode.NoError || topSealExist == null)
                            {
                                _logger.LogWarn($"D{CommandTask.DrawerID}S{drawerSlot} faulty slot detected ({scanResponseFromTopSeal}). Skip scan process.");
                                topSealExist = null;
                            }
                        }

                        // A scanner or slot error takes precedence; the top seal code shows only
                        // when scanning returned NoError.
                        scanResponseCode = scanResponseCode != ServiceResponseCode.NoError ? scanResponseCode : scanResponseFromTopSeal;

                        _logger.LogInfo(
                            $"D{CommandTask.DrawerID}S{drawerSlot} Barcode:\"{barcode}\" while plate presence is {isPlateExistenceAtTof}. " +
                            $"TopSeal detection result: {topSealExist}. Result code: {scanResponseCode}");

                        // While checking drawer state, a slot with any error is skipped without a
                        // result, even when a plate is present.
                        if (CommandTask.IsCheckingDrawerState && scanResponseCode != ServiceResponseCode.NoError)
                        {
                            drawerSlot = scanFromLeftToRight ? drawerSlot + 1 : drawerSlot - 1;
                            continue;
                        }

                        if (CommandTask.PlatesPresence[drawerSlot])
                        {
                            results.Add(new ScanBarcodeResult(scanResponseCode, barcode, drawerSlot)
                            {
                                TopSealExist = topSealExist
                            });
                        }

                        drawerSlot = scanFromLeftToRight ? drawerSlot + 1 : drawerSlot - 1;
                    }

                    // Reached only when the sweep ends without throwing; an exception (such as a
                    // third identical calibration barcode) leaves the state to HandleError.
                    CommandTask.State = TaskState.Completed;
                }
                catch (Exception ex)
                {
                    HandleError(ex);
                }
                finally
                {
                    // Runs on success and failure, so partial results are still published; sorting
                    // undoes the descending order of a right-to-left sweep.
                    CommandTask.Result = results.OrderBy(r => r.DrawerSlot).ToList();

                    _handModule.BookedBy = null;
                    _drawerModule.BookedBy = null;
                    _barcodeScannerModule.BookedBy = null;

                    NotifyTaskEnd();
                }
            });
        }

        /// <summary>
        /// Picks the starting slot from the hand's X position compared with half the X travel span.
        /// Example: limits 0 to 400 give 200; the hand at 150 starts at slot _slotCount-1 and steps
        /// down, while at 250 it starts at slot 0 and steps up.
        /// </summary>
        private void SelectScanningDirection(out int slot, out bool scanFromLeftToRight)
        {
            _handModule.HandArm.GetTravelLimits(out var xMin, out var xMax);
            slot = 0;
            scanFromLeftToRight = true;

            var xHalfRange = (xMax[Axis.X] - xMin[Axis.X]) / 2d;

            if (_handModule.Position[Axis.X] < xHalfRange)
            {
                scanFromLeftToRight = false;
                slot = _slotCount - 1;
            }
        }

        /// <summary>
        /// Checks the top seal of every slot in slot order and returns one entry per slot; the seal
        /// value is null whenever the drawer reports an error or cannot decide.
        /// </summary>
        private Task<List<(ServiceResponseCode responseCode, bool? isTopSealExist)>> DetectSealsInAllSlots()
        {
            return Task.Run(() =>
            {
                _logger.LogInfo($"Detecting seals.");
                var result = new List<(ServiceResponseCode, bool? isTopSealExist)>();
                for (int i = 0; i < _slotCount; i++)
                {
                    var isTopSealExist = _drawerModule.IsTopSealExist(i, out var responseCode);
                    if (responseCode == ServiceResponseCode.NoError && isTopSealExist != null)
                    {
                        result.Add((responseCode, isTopSealExist));
                    }
                    else
                    {
                        result.Add((responseCode, null));
                    }
                }

                return result;
            });
        }

        /// <summary>
        /// Moves the hand to the slot, then scans; drawer ID 0 uses the three-slot scan region and
        /// any other drawer the two-slot region. A false scan result gives ScannerFailed, but
        /// whatever barcode came back is still returned.
        /// </summary>
        private string DoScan(PlatePositionAtDrawer scanTarget, out ServiceResponseCode responseCode)
        {
            var drawerID = _drawerModule.ID;
            _logger.LogInfo($"{ModuleSection} Move hand to scan, target={scanTarget}");
            _handModule.MoveToScan(scanTarget);
            _logger.LogInfo($"{ModuleSection} Scan, REQ target={scanTarget}");

            // With a simulated scanner, it is told which slot is scanned and, from that slot's
            // plate sensor reading, whether to produce a barcode.
            if (_barcodeScannerModule.Scanner is ISimulatorBarcodeScanner simulator)
            {
                simulator.SetSlotToScan(scanTarget.DrawerSlot);
                simulator.SetShouldScanBarcode(((DetectionSensor)_drawerModule.Slots[scanTarget.DrawerSlot].PlateSensor).BaseSensor.GetCurrentReading());
            }

            var scanned = drawerID == 0
                ? _barcodeScannerModule.Scan(out var barcode, ScanRegion.ThreeSlots)
                : _barcodeScannerModule.Scan(out barcode, ScanRegion.TwoSlots);
            _logger.LogInfoForLogAnalyzer($"{ModuleSection}, Scan, RES target={scanTarget}, scanned={scanned} barcode={barcode}");
            responseCode = scanned ? ServiceResponseCode.NoError : ServiceResponseCode.ScannerFailed;
            return barcode;
        }

        /// <summary>
        /// The slot status check comes first, so a faulty slot is never scanned; it returns null
        /// with the slot's status code.
        /// </summary>
        private string GetBarcode(int slot, out ServiceResponseCode responseCode)
        {
            var scanTarget = new PlatePositionAtDrawer(_drawerModule, slot);

            // Return null immediately when the slot is faulty
            responseCode = _drawerModule.GetSlotStatus(slot);
            if (responseCode != ServiceResponseCode.NoError)
            {
                _logger.LogWarn($"{ModuleSection} Faulty slot ({responseCode}), {scanTarget}. Skip scan process.");
                return null;
            }

            _logger.LogInfo($"{ModuleSection} Proceed to scan slot : {scanTarget.DrawerSlot}");
            return DoScan(scanTarget, out responseCode);
        }

        /// <summary>
        /// Null, empty or whitespace input returns false; otherwise the cartridge pattern must
        /// match somewhere in the barcode, unless the pattern itself is anchored.
        /// </summary>
        private bool IsTcCalibrationPlateBarcode(string scannedBarcode)
        {
            if (string.IsNullOrWhiteSpace(scannedBarcode))
            {
                return false;
            }

            var result = Regex.Match(scannedBarcode, _cyclerCartridgeRegex);
            return result.Success;
        }

        /// <summary>
        /// Gives calibration plates sharing one barcode distinct "_1"/"_2" names. The count is of
        /// recorded barcodes starting with this one. Example with neither suffix in the drawer
        /// tracker: the first "X" gives "X_1", the second "X_2", and the third throws. If "X_1" is
        /// already tracked, the first "X" gives "X_2" and the second throws.
        /// </summary>
        private string AdjustBarcodeOfTcCalibrationPlate(string scannedBarcode)
        {
            _currentDrawerCalibrationPlatesCounter.Add(scannedBarcode);
            var existSameBarcodeCounts =
                _currentDrawerCalibrationPlatesCounter.Count(c => c.StartsWith(scannedBarcode));

            var barcode_1 = scannedBarcode + "_1";
            var barcode_2 = scannedBarcode + "_2";

            var isBarcodeRegisteredInBarcodeStore = _barcodesTracker.SearchBarcodeInDrawer(barcode_1) != null;
            if (!isBarcodeRegisteredInBarcodeStore)
            {
                if (existSameBarcodeCounts == 1)
                {
                    _logger.LogInfo($"Thermocycler calibration plate barcode is adjusted: {scannedBarcode} => {barcode_1}");
                    return barcode_1;
                }

                if (existSameBarcodeCounts == 2)
                {
                    _logger.LogInfo($"Thermocycler calibration plate barcode is adjusted: {scannedBarcode} => {barcode_2}");
                    return barcode_2;
                }
            }

            // Reached when "_1" is already tracked, or when the count is above 2; only a first
            // sighting can still take "_2".
            var isBarcode_2_RegisteredInBarcodeStore = _barcodesTracker.SearchBarcodeInDrawer(barcode_2) != null;
            if (!isBarcode_2_RegisteredInBarcodeStore)
            {
                if (existSameBarcodeCounts == 1)
                {
                    _logger.LogInfo($"Thermocycler calibration plate barcode is adjusted: {scannedBarcode} => {barcode_2}");
                    return barcode_2;
                }
            }

            // The exception propagates to RunAsync's catch, which ends the whole sweep.
            throw new InvalidOperationException("three calibration plates with the same barcode are not allowed.");
        }
    }
}
