/*
 * Runs one thermocycler calibration on a background task and publishes its progress to the
 * notifier under the calibration topic. The constructor first attaches a calibration result to the
 * task, holding the cycler serial number and module ID. The background task records the cartridge
 * serial number, starts calibration and blocks until completion, an error, cancellation or the
 * configured timeout. On a normal completion, the handler computes the calibration outputs through
 * the output service and updates the module's calibration date. Cancel triggers the shared
 * cancellation source and waits until RunAsync's finally block has cleaned up.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Flash.Configuration;
using Flash.DataModel.Tasks;
using Flash.Features.Business.Maintenance.Common;
using Flash.Features.Business.PlateProcessing.Operator.Commands;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using Flash.Module.Thermocycler;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.ThermoController;
using Flash.Features.Business.Maintenance.Calibration.Abstractions;
using Flash.Features.Business.Maintenance.Calibration.Abstractions.Models;
using System.Text.RegularExpressions;

namespace Flash.Features.Business.Maintenance.Calibration.Core.Thermocycler.Concrete
{
    /// <summary>
    /// Maintenance command that drives a calibration run on one thermocycler module and fills the
    /// task's calibration result.
    /// </summary>
    public class ThermocycleCalibrationCommand : CommandBase<TcMaintenanceTask, ITriggerNotifier>, Flash.DataModel.Modules.ICommand
    {
        private const string BUS_TOPIC_CYCLER_CALIBRATION = "CyclerCalibration";
        private readonly object _sync = new object();
        private readonly string _logPrefix;

        private readonly ThermocycleCalibrationSettings _settings;
        private readonly ManualResetEventSlim _errorOccurred = new ManualResetEventSlim(false);
        /// <summary>
        /// Set only by the completion handler, for Calibration completions.
        /// </summary>
        private readonly ManualResetEventSlim _waitForMaintenanceCompleteEvent = new ManualResetEventSlim(false);
        private readonly ManualResetEventSlim _waitForFinishedEvent = new ManualResetEventSlim(false);
        /// <summary>
        /// Never reset, so once Cancel has run, any later RunAsync on this instance disables the
        /// cartridge and returns early.
        /// </summary>
        private readonly CancellationTokenSource _cancellationSource = new CancellationTokenSource();
        private readonly IThermocyclerCalibrationOutputService _calibrationOutputService;
        private readonly IMaintenanceCommandNotifier _notifier;
        private readonly ITCModule _tcModule;

        public ThermocycleCalibrationCommand(ITCModule tcModule, 
            ThermocycleCalibrationSettings setting, 
            TcMaintenanceTask task, 
            IMaintenanceCommandNotifier notifier,
            IThermocyclerCalibrationOutputService calibrationOutputService,
            ICSWLogger logger) : base(task, null, logger)
        {
            _calibrationOutputService = calibrationOutputService;
            _settings = setting;
            _notifier = notifier;
            _tcModule = tcModule;
            _logPrefix = _tcModule.Name + " calibration:";
            // The result is built when the command is created, so the serial number is read from
            // the thermo controller even if the run never starts.
            CurrentTask.CalibrationResult = new CyclerCalibrationResult() {
                CyclerSerialNumber = Regex.Replace(tcModule.ThermoController.GetSerialNumber(), @"^[^\w]*", ""),
                CyclerID = _tcModule.ID
            };
        }

        public TcMaintenanceTask CurrentTask => CommandTask;

        public Task RunAsync()
        {
            // The module is booked before the background task starts and unbooked in the finally
            // block.
            _tcModule.BookedBy = this;
            NotifyTaskStart();
            ReportChanges();

            return Task.Run(() =>
            {
                _logger.LogInfo($"{_logPrefix} start requested.");
                _waitForFinishedEvent.Reset();
                // Subscribing before the cartridge is enabled ensures that no completion or error
                // event raised during the run is missed.
                SubscribeEvent();

                TcMaintenanceWatchDog watchDog = new TcMaintenanceWatchDog(_tcModule, CurrentTask, ReportChanges);
                try
                {
                    TcMaintenanceHelper.EnableCartridge(_tcModule);
                    // The cartridge serial number is read after the cartridge is enabled and
                    // stored in the result.
                    CurrentTask.CalibrationResult.CartridgeSerialNumber = _tcModule.GetCartridgeSerialNumber();
                    _logger.LogInfo($"{_logPrefix} cartridge enabled.");
                    // A cancel that arrives during cartridge setup is honoured here; the return
                    // still runs the finally block.
                    if (_cancellationSource.IsCancellationRequested)
                    {
                        TcMaintenanceHelper.DisableCartridge(_tcModule);
                        return;
                    }

                    watchDog.Start();
                    StartCalibrationProcess();
                    WaitUntilFinishOrCancelOrError(watchDog);
                }
                catch (Exception ex)
                {
                    // Exceptions go to the base class handler; the finally block still
                    // unsubscribes, unbooks and signals.
                    base.HandleError(ex);
                }
                finally
                {
                    UnSubscribeEvent();
                    watchDog.Dispose();
                    _tcModule.BookedBy = null;
                    // Set after unbooking, so a waiting Cancel returns only once cleanup has
                    // completed.
                    _waitForFinishedEvent.Set();
                    _logger.LogInfo($"{_logPrefix} end with status: {CommandTask.State}");
                }
            });
        }

        public Task Cancel()
        {
            return Task.Run(() =>
            {
                _logger.LogInfo(_logPrefix + " abort requested");
                // A second Cancel call skips the wait and only logs.
                if (!_cancellationSource.IsCancellationRequested)
                {
                    _cancellationSource.Cancel();
                    _logger.LogInfo(_logPrefix + " abort waiting for finish event");
                    _waitForFinishedEvent.Wait();
                }

                _logger.LogInfo(_logPrefix + " abort finished.");
            }
            );
        }

        private void WaitUntilFinishOrCancelOrError(TcMaintenanceWatchDog watchDog)
        {
            _logger.LogInfo(_logPrefix + " waiting processes to finish.");

            // Index 0 means completion, 1 an error and 2 cancellation; WaitHandle.WaitTimeout
            // means none of them fired within _settings.Timeout.
            int indexCompletedTask = WaitHandle.WaitAny(
                new WaitHandle[]
                {
                    _waitForMaintenanceCompleteEvent.WaitHandle,
                    _errorOccurred.WaitHandle,
                    _cancellationSource.Token.WaitHandle,
                },
                _settings.Timeout);
            watchDog.Stop();

            if (_cancellationSource.IsCancellationRequested)
            {
                // The completion handler clears IsProcessing, so the abort is sent only while
                // calibration is still running.
                if (CurrentTask.TaskProgressReport.IsProcessing is true)
                {
                    _logger.LogInfo(_logPrefix + " abort begin");
                    _tcModule.AbortCyclerMaintenance(CyclerMaintenanceType.Calibration);
                }

                _logger.LogInfo(_logPrefix + " abort requested, waiting for other processes to finish.");
                // The already-signalled cancel handle is left out, and this second wait gets its
                // own full timeout, up to twice _settings.Timeout in total.
                indexCompletedTask = WaitHandle.WaitAny(
                    new WaitHandle[]
                    {
                        _waitForMaintenanceCompleteEvent.WaitHandle,
                        _errorOccurred.WaitHandle,
                    },
                    _settings.Timeout);
            }

            bool isTimeout = indexCompletedTask == WaitHandle.WaitTimeout;
            // On timeout the task becomes an error and the module is faulted; the cartridge stays
            // enabled and the cycler is not restarted on this path.
            if (isTimeout)
            {
                CommandTask.ErrorCode = ErrorCode.CYCLER_CALIBRATION_TIMEOUT;
                CommandTask.State = TaskState.Error;
                _tcModule.SetFault(ErrorCode.CYCLER_CALIBRATION_TIMEOUT);
                ReportChanges();
            }
            else
            {
                // Completion, error and a cancel that ended within the timeout all disable the
                // cartridge and restart the cycler.
                TcMaintenanceHelper.DisableCartridge(_tcModule);
                TcMaintenanceHelper.RestartThermoCycler(_tcModule);
            }

            _logger.LogInfo($"{_logPrefix} wait finished {(isTimeout ? "by timeout" : $"by process finished: {indexCompletedTask}")}. Task state: {CommandTask.State}");
        }

        private void ReportChanges()
        {
            // C# locks are re-entrant, so the call made while StartCalibrationProcess holds _sync
            // does not deadlock.
            lock (_sync)
            {
                _notifier.ReportMaintenanceProgress(BUS_TOPIC_CYCLER_CALIBRATION, CommandTask.TaskProgressReport);
            }
        }

        private void StartCalibrationProcess()
        {
            _logger.LogInfo($"{_logPrefix} starting.");
            lock (_sync)
            {
                // Set before starting so that a cancel can see calibration as active and send an
                // abort.
                CurrentTask.TaskProgressReport.IsProcessing = true;
                ReportChanges();
                _tcModule.StartCyclerMaintenance(CyclerMaintenanceType.Calibration);
                // Sleeps for MaxStartupTime milliseconds while holding _sync; the completion
                // handler and any reports wait until the sleep ends.
                Thread.Sleep(TimeSpan.FromMilliseconds(_settings.MaxStartupTime));
            }

            _logger.LogInfo($"{_logPrefix} starting - succeed. State {CommandTask.State}");
        }

        private void OnCyclerMaintenanceCompleted(object sender, CyclerMaintenanceCompletedEventArgs e)
        {
            _logger.LogInfo($"{_logPrefix} maintenance complete event received: {e.ProcessID} which is part of {e.Type} process.");
            switch (e.Type)
            {
                // Only Calibration completions end this run; Universal and other types fall
                // through to default.
                case CyclerMaintenanceType.Calibration:
                    // The lock keeps the state changes and the output calculation from running
                    // alongside other reports.
                    lock (_sync)
                    {
                        CurrentTask.TaskProgressReport.IsProcessing = false;
                        // A completion after a cancel marks the task Cancelled and skips the
                        // output calculation and the calibration date update.
                        if (_cancellationSource.IsCancellationRequested)
                        {
                            CommandTask.State = TaskState.Cancelled;
                            CurrentTask.TaskProgressReport.IsFinished = false;
                        }
                        else
                        {
                            // The outputs come from the completion event arguments, the cycler
                            // serial number and the task's used cartridge barcode.
                            CurrentTask.CalibrationResult.MaintenanceOutputs = _calibrationOutputService.Calculate(e, CurrentTask.CalibrationResult.CyclerSerialNumber, CurrentTask.UsedCartridgeBarcode);
                            CommandTask.State = TaskState.Finished;
                            CurrentTask.TaskProgressReport.ProgressPercentage = 100;
                            CurrentTask.TaskProgressReport.IsFinished = true;
                            // The calibration date is updated only when calibration completes
                            // without a cancel.
                            _tcModule.UpdateCalibrationDate();
                        }
                    }

                    ReportChanges();
                    _waitForMaintenanceCompleteEvent.Set();
                    break;

                default:
                    break;
            }
        }

        private void OnErrorOccurred(object sender, Flash.Common.ServiceResponse.ServiceResponseCode e)
        {
            // Any module error ends the wait through _errorOccurred, with the task state already
            // set to Error.
            _logger.LogInfo($"{_logPrefix} error event received {e}");

            CommandTask.ErrorCode = e;
            CommandTask.State = TaskState.Error;
            ReportChanges();
            _errorOccurred.Set();
        }

        private void SubscribeEvent()
        {
            _tcModule.CyclerMaintenanceCompleted += OnCyclerMaintenanceCompleted;
            _tcModule.ErrorOccurred += OnErrorOccurred;
        }

        private void UnSubscribeEvent()
        {
            _tcModule.CyclerMaintenanceCompleted -= OnCyclerMaintenanceCompleted;
            _tcModule.ErrorOccurred -= OnErrorOccurred;

        }
    }
}
