/*
 * Wraps a barcode scanner device as a module with a state machine and a configurable scan
 * sequence. Initialize, Scan and ShutDown each run inside a StateTransition that checks the
 * current ModuleState, so Initialize must move the module from Initial to Standby before any scan,
 * and ShutDown returns it to Initial. A scan runs the Scan sequence through RunSequence: start
 * steps reset a shared ManualResetEvent, and wait steps block on it until the scanner's
 * BarcodeScanned event sets it or the period ends. The results are then read from the scanner as
 * an upper and a lower region.
 */
using Flash.Common;
using Flash.Common.ServiceResponse;
using Flash.Configuration.Sequence;
using Flash.DataModel;
using Flash.DataModel.Modules;
using Flash.Features.Business.Maintenance.SelfTesting.Abstractions;
using Talbetra.Flash.Common.Logger;
using Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Abstractions;
using Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Abstractions.Settings;
using Flash.Module.BarcodeScanner.Abstractions;
using Flash.Module.BarcodeScanner.Core.Enums;
using Flash.Module.Common;
using Flash.Module.Common.States;
using Flash.Storages.Cache.Abstractions;
using Talbetra.Flash.Driver;
using Talbetra.Flash.Driver.Diagnostics;
using Talbetra.Flash.Driver.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Flash.Module.BarcodeScanner.Core
{
    public class BarcodeScannerModule : ModuleWithSequence<BarcodeScanSequence, ModuleState>, IBarcodeScannerModule
    {
        /// <summary>
        /// Raised with the scanner's value each time the wrapped scanner reports a barcode, before
        /// the pending wait step is released.
        /// </summary>
        public event OneValueEventHandler<string> BarcodeScanned;

        /// <summary>
        /// Starts unsignalled; each start-scanning step resets it and each scanner barcode event
        /// sets it, so a wait step ends early once a barcode arrives after the latest start.
        /// </summary>
        private readonly ManualResetEvent _scanMre = new ManualResetEvent(false);

        public BarcodeScannerModule(int id, ICSWLogger logger, ICacheService cacheService, IBarcodeScanner barcodeScanner) : base(ModuleType.BarcodeScanner, id, logger, cacheService)
        {
            Scanner = barcodeScanner;
            // The subscription is made on the scanner passed in here, and this handler is what
            // releases wait steps in the scan sequence.
            Scanner.BarcodeScanned += OnScannerBarcodeScanned;
        }

        public IBarcodeScanner Scanner { get; set; }

        public override ServiceResponseCode GenericErrorCode => ServiceResponseCode.ScanningBarcode;
        public override ServiceResponseCode StillDetectedError => ServiceResponseCode.NoError;
        public override ServiceResponseCode NotDetectedError => ServiceResponseCode.NoError;

        protected override ModuleState StateAfterClearFault => ModuleState.Initial;
        protected override ModuleState StateOnFault => ModuleState.Fault;

        protected override void ClearDeviceFaults()
        {
            _logger.LogInfo($"Module, {Name}, No devices to clear on {Name} module.");
        }

        protected override IEnumerable<DeviceBasicInfo> GetDeviceBasicInfo()
        {
            return Enumerable.Empty<DeviceBasicInfo>();
        }

        protected override DiagnosticInfo GetDiagnosticInfo()
        {
            return new DiagnosticInfo() { Identifier = Name };
        }

        /// <summary>
        /// Runs the steps in order and acts only on scanner start/stop and wait steps; any other
        /// step type is logged and then skipped.
        /// </summary>
        protected override void RunSequence(ModuleSequence moduleSequence, CancellationToken cancellationToken, SequenceOverrides overrides = null, string continueUntil = "")
        {
            foreach (var sequence in moduleSequence.Sequences)
            {
                // A step whose Name equals continueUntil ends the run before that step is logged
                // or executed.
                if (sequence.Name == continueUntil)
                {
                    _logger.LogInfo($"Module={Name} Stop sequence {moduleSequence.SequenceFileName} at {continueUntil}");
                    break;
                }

                // Logged before the cancellation check, so the step at which cancellation is
                // noticed still appears in the inner log.
                AddInnerLog($"{moduleSequence.SequenceFileName} :: {sequence.GetType().Name} :: {sequence}");

                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                switch (sequence)
                {
                    case SequenceScannerStartStopScanning scanningSeq:
                        switch (scanningSeq.Action)
                        {
                            case ScannerAction.StartScanning:
                                // Reset before starting, so a signal left over from an earlier
                                // scan can't end the next wait step at once.
                                _scanMre.Reset();
                                this.Scanner.StartScan();
                                break;

                            case ScannerAction.StopScanning:
                                this.Scanner.StopScan();
                                break;
                        }
                        break;

                    case SequenceWait waitSeq:
                        // Period is taken as milliseconds, e.g. 3000 blocks for up to 3 s, or less
                        // if a barcode arrives first; a timeout is not treated as a failure.
                        WaitBarcodeEvent(TimeSpan.FromMilliseconds(waitSeq.Period));
                        break;
                }
            }
        }

        protected override void SelfTest(
            IProgress<InstrumentTestReport> progressReport,
            CancellationToken cancellationToken)
        {
            // Holds either the scanner's status text or "ERR:" plus the exception message; only
            // this text in the success report shows whether the communication check failed.
            string stat = "";
            try
            {
                // Test 1) Comm check
                stat = Scanner.GetStatus();
            }
            catch(Exception ex)
            {
                stat = $"ERR: {ex.Message}";
                this._logger.LogException("SelfTest COMM check error", ex);
            }
            finally
            {
                // Success or not, it is not possible to determine whether hardware is truly works or not. 
                // So, always return successful message
                var report = InstrumentTestReport.Success($"{Scanner.GetType().Name}: {stat}");
                progressReport.Report(report);
            }
        }

        protected override void SelfTestExtended(
            IProgress<InstrumentTestReport> progressReport,
            CancellationToken cancellationToken)
        {
            var report = InstrumentTestReport.PreProcess("extended test is not available for this module");
            progressReport.Report(report);
        }

        public void Initialize()
        {
            Action init = () =>
            {
                try
                {
                    var seq = GetSequence(BarcodeScanSequence.Scan);
                    _logger.LogInfo($"Initialize {this.Scanner.Settings.Type} Barcode Scanner");
                    // For Zebra scanners every wait step must be strictly longer than the decode
                    // timeout; e.g. with DecodeTimeout 2000, a Period of 2000 throws while 2500
                    // passes.
                    if (Scanner.Settings.Type == BarcodeScannerType.Zebra)
                    {
                        var setting = Scanner.Settings as ZebraScannerSetting;
                        var waitSeqPeriods = seq.Sequences
                            .Select(s => s as SequenceWait)
                            .Where(s => s != null)
                            .Select(x => x.Period);

                        foreach (var period in waitSeqPeriods)
                        {
                            if (!(period > setting?.DecodeTimeout))
                            {
                                var message = $"Barcode module sequence wait period must be larger than scanner decode timeout (actual: {period} expected: > {setting.DecodeTimeout})";
                                _logger.LogDebug(message);
                                throw new InvalidOperationException(message);
                            }
                        }
                    }
                    ((IDevice)Scanner).Initialize();
                }
                catch (Exception ex)
                {
                    // Any failure, including the wait-period check, is logged and rethrown as
                    // BarcodeScannerInitializationError with the original exception as inner.
                    var message = "Error occurred when initializing Barcode Scanner module";
                    _logger.LogException(message, ex);
                    throw new ServiceResponseException(message, ServiceResponseCode.BarcodeScannerInitializationError, ex);
                }
            };

            // Only allowed from Initial; the module is Initializing while init runs and Standby
            // once it returns.
            StateTransition
                .Prerequisite.Any(ModuleState.Initial)
                .Begin(ModuleState.Initializing)
                .End(ModuleState.Standby)
                .Execute(init);
        }

        /// <summary>
        /// Delegates to the private overload, which takes its parameters in swapped order, and
        /// echoes the result to the console; returns true only when the chosen region has a
        /// non-empty barcode.
        /// </summary>
        public bool Scan(out string barcode, ScanRegion region = ScanRegion.UpperRegionOnly)
        {
            var success = Scan(region, out barcode);
            Console.WriteLine($"BARCODE SCANNED :: Success={success}, Barcode={barcode}");
            return success;
        }

        /// <summary>
        /// Always yields two elements, upper then lower, each empty rather than null when nothing
        /// was read; errors become ScanningBarcode responses without being logged here.
        /// </summary>
        public void Scan(out string[] barcodes)
        {
            Func<string[]> scan = () =>
            {
                try
                {
                    Scan(out var upper, out var lower);
                    return new string[] { upper, lower };
                }
                catch (Exception ex)
                {
                    throw new ServiceResponseException("Error occurred when scanning barcode", ServiceResponseCode.ScanningBarcode, ex);
                }
            };

            // Requires Standby and keeps the module Busy for the whole sequence run.
            barcodes = StateTransition.Prerequisite
                .Any(ModuleState.Standby)
                .Begin(ModuleState.Busy)
                .End(ModuleState.Standby)
                .Execute(scan);
        }

        public void ShutDown()
        {
            Action shut = () => ((IDevice)Scanner).Shutdown();

            // Allowed from Standby or Fault, and returns the module to Initial so Initialize can
            // be called again.
            StateTransition
                .Prerequisite.Any(ModuleState.Standby, ModuleState.Fault)
                .Begin(ModuleState.ShuttingDown)
                .End(ModuleState.Initial)
                .Execute(shut);
        }

        #region PRIVATE METHODS

        private void InvokeBarcodeScanned(string barcodeString)
        {
            BarcodeScanned?.Invoke(this, barcodeString);
        }

        /// <summary>
        /// Forwards the barcode to module subscribers first, then signals _scanMre to release any
        /// pending wait step.
        /// </summary>
        private void OnScannerBarcodeScanned(object sender, string value)
        {
            InvokeBarcodeScanned(value);
            _scanMre.Set();
        }

        private bool Scan(ScanRegion region, out string barcode)
        {
            Func<string> scan = () =>
            {
                try
                {
                    Scan(out var upper, out var lower);
                    // Any region other than UpperRegionOnly yields the lower result.
                    return region == ScanRegion.UpperRegionOnly ? upper : lower;
                }
                catch (Exception ex)
                {
                    _logger.LogException("", ex);
                    throw new ServiceResponseException($"Error occurred when scanning barcode, scan_region={region}", ServiceResponseCode.ScanningBarcode, ex);
                }
            };

            barcode = StateTransition.Prerequisite
                .Any(ModuleState.Standby)
                .Begin(ModuleState.Busy)
                .End(ModuleState.Standby)
                .Execute(scan);

            // An empty region counts as a failed scan; e.g. results ["A1"] with a lower-region
            // request give "" and false.
            return !string.IsNullOrEmpty(barcode);
        }

        /// <summary>
        /// Shared by all public scan paths; runs the whole Scan sequence synchronously on the
        /// calling thread, then reads the results.
        /// </summary>
        private void Scan(out string upperRegion, out string lowerRegion)
        {
            this.RunSequence(BarcodeScanSequence.Scan);

            var barcodes = this.Scanner.GetScanResult(8);
            // ElementAtOrDefault gives null past the end, and null is replaced by empty; e.g.
            // results ["A1"] give upper "A1" and lower "".
            upperRegion = barcodes.ElementAtOrDefault(0) ?? string.Empty;
            lowerRegion = barcodes.ElementAtOrDefault(1) ?? string.Empty;
        }

        private void WaitBarcodeEvent(TimeSpan maxWait)
        {
            _scanMre.WaitOne(maxWait);
        }
        #endregion
    }
}
