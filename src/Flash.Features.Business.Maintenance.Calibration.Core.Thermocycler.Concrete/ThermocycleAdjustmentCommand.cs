/*
 * Runs one thermocycler adjustment on a background task and publishes its progress to the notifier
 * under the adjustment topic. RunAsync books the module and subscribes to its completion and error
 * events. It then enables the cartridge, starts the adjustment and blocks until completion, an
 * error, cancellation or the configured timeout. The event handlers write the task state and
 * signal manual-reset events that the waiting thread watches. Cancel triggers the shared
 * cancellation source and then waits for the finished event that RunAsync's finally block sets.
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

namespace Flash.Features.Business.Maintenance.Calibration.Core.Thermocycler.Concrete
{
    /// <summary>
    /// Maintenance command that drives an adjustment run on one thermocycler module and reports
    /// through the maintenance notifier.
    /// </summary>
    public class ThermocycleAdjustmentCommand : CommandBase<TcMaintenanceTask, ITriggerNotifier>, Flash.DataModel.Modules.ICommand
    {
        private const string BUS_TOPIC_CYCLER_ADJUSTMENT = "CyclerAdjustment";
        private readonly object _sync = new object();
        private readonly string _logPrefix;

        private readonly ThermocycleCalibrationSettings _settings;
        /// <summary>
        /// Set only by the completion handler, for Universal or Adjustment completions.
        /// </summary>
        private readonly ManualResetEventSlim _waitForMaintenanceCompleteEvent = new ManualResetEventSlim(false);
        /// <summary>
        /// Never reset, so once Cancel has run, any later RunAsync on this instance disables the
        /// cartridge and returns early.
        /// </summary>
        private readonly CancellationTokenSource _cancellationSource = new CancellationTokenSource();
        private readonly ManualResetEventSlim _errorOccurred = new ManualResetEventSlim(false);
        /// <summary>
        /// Reset at the start of each run and set in its finally block; Cancel blocks on it.
        /// </summary>
        private readonly ManualResetEventSlim _waitForFinishedEvent = new ManualResetEventSlim(false);
        private readonly IMaintenanceCommandNotifier _notifier;
        private readonly ITCModule _tcModule;

        public ThermocycleAdjustmentCommand(ITCModule tcModule,
            ThermocycleCalibrationSettings setting,
            TcMaintenanceTask task,
            IMaintenanceCommandNotifier notifier,
            ICSWLogger logger)
            : base(task, null, logger)
        {
            _settings = setting;
            _tcModule = tcModule;
            _notifier = notifier;
            _logPrefix = _tcModule.Name + " adjustment: ";
        }

        public TcMaintenanceTask CurrentTask => CommandTask;

        public Task RunAsync()
        {
            // The module is booked before the background task starts, and the booking is cleared
            // again in the finally block.
            _tcModule.BookedBy = this;
            NotifyTaskStart();
            ReportChanges();

            return Task.Run(() =>
            {
                _logger.LogInfo($"{_logPrefix} start requested.");
                _waitForFinishedEvent.Reset();

                // Subscribing before the cartridge is enabled ensures that no completion or error
                // event raised during the run is missed.
                SubscribeAdjustmentEvent();
                // The watchdog receives ReportChanges as its callback, so its updates go through
                // the same lock as every other report.
                TcMaintenanceWatchDog watchDog = new TcMaintenanceWatchDog(_tcModule, CommandTask, ReportChanges);
                try
                {
                    TcMaintenanceHelper.EnableCartridge(_tcModule);
                    _logger.LogInfo($"{_logPrefix} cartridge enabled.");
                    // A cancel that arrives while the cartridge is being enabled is honoured here;
                    // the return still runs the finally block.
                    if (_cancellationSource.IsCancellationRequested)
                    {
                        TcMaintenanceHelper.DisableCartridge(_tcModule);
                        return;
                    }

                    watchDog.Start();
                    StartAdjustmentProcess();
                    WaitUntilFinishOrCancelOrError(watchDog);
                }
                catch (Exception ex)
                {
                    // Exceptions go to the base class handler; the finally block below still
                    // unsubscribes, unbooks and signals.
                    base.HandleError(ex);
                }
                finally
                {
                    UnSubscribeAdjustmentEvent();
                    watchDog.Dispose();
                    _tcModule.BookedBy = null;
                    // Set after unbooking, so Cancel returns only once cleanup has completed.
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
                    _logger.LogInfo(_logPrefix + " abort waiting for _calibrationProcess");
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

            // Cancellation is checked whatever woke the wait, because it may have been requested
            // just as another handle fired.
            if (_cancellationSource.IsCancellationRequested)
            {
                // The completion handler clears IsProcessing, so the abort is sent only while the
                // adjustment is still running.
                if (CurrentTask.TaskProgressReport.IsProcessing is true)
                {
                    _logger.LogInfo(_logPrefix + " abort begin");
                    _tcModule.AbortCyclerMaintenance(CyclerMaintenanceType.Adjustment);
                }

                _logger.LogInfo(_logPrefix + " abort requested, waiting for other processes to finish.");
                // The cancel handle is left out because it is already signalled and would return
                // at once. This wait gets its own full timeout, so a cancelled run can wait up to
                // twice _settings.Timeout.
                indexCompletedTask = WaitHandle.WaitAny(
                    new WaitHandle[]
                    {
                        _waitForMaintenanceCompleteEvent.WaitHandle,
                        _errorOccurred.WaitHandle,
                    },
                    _settings.Timeout);
            }

            bool isTimeout = indexCompletedTask == WaitHandle.WaitTimeout;
            // On timeout the task is marked as an error and the module is faulted; the cartridge
            // is not disabled and the cycler is not restarted on this path.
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
            // C# locks are re-entrant, so calls from inside StartAdjustmentProcess, which already
            // holds _sync, do not deadlock.
            lock (_sync)
            {
                _notifier.ReportMaintenanceProgress(BUS_TOPIC_CYCLER_ADJUSTMENT, CommandTask.TaskProgressReport);
            }
        }

        private void StartAdjustmentProcess()
        {
            _logger.LogInfo($"{_logPrefix} starting.");
            lock (_sync)
            {
                // Set before starting so that a cancel can see the run as active and send an
                // abort.
                CommandTask.TaskProgressReport.IsProcessing = true;
                ReportChanges();
                _tcModule.StartCyclerMaintenance(CyclerMaintenanceType.Adjustment);
                // Sleeps for MaxStartupTime milliseconds while holding _sync, so progress reports
                // from handlers or the watchdog block until the sleep ends.
                Thread.Sleep(TimeSpan.FromMilliseconds(_settings.MaxStartupTime));
                _tcModule.GetCartridgeSerialNumber(); 
            }
            _logger.LogInfo($"{_logPrefix} starting - succeed. State {CommandTask.State}");
        }

        private void OnCyclerMaintenanceAdjustmentCompleted(object sender, CyclerMaintenanceCompletedEventArgs e)
        {
            _logger.LogInfo($"{_logPrefix} maintenance complete event received: {e.ProcessID} which is part of {e.Type} process.");
            switch (e.Type)
            {
                // Both Universal and Adjustment completions end this run; any other maintenance
                // type is ignored.
                case CyclerMaintenanceType.Universal:
                case CyclerMaintenanceType.Adjustment:
                    CurrentTask.TaskProgressReport.IsProcessing = false;
                    // A completion after a cancel marks the task Cancelled and not finished,
                    // without setting the progress to 100.
                    if (_cancellationSource.IsCancellationRequested)
                    {
                        CommandTask.State = TaskState.Cancelled;
                        CurrentTask.TaskProgressReport.IsFinished = false;
                    }
                    else
                    {
                        CommandTask.State = TaskState.Finished;
                        CurrentTask.TaskProgressReport.ProgressPercentage = 100;
                        CurrentTask.TaskProgressReport.IsFinished = true;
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

        private void SubscribeAdjustmentEvent()
        {
            _tcModule.CyclerMaintenanceCompleted += OnCyclerMaintenanceAdjustmentCompleted;
            _tcModule.ErrorOccurred += OnErrorOccurred;
        }

        private void UnSubscribeAdjustmentEvent()
        {
            _tcModule.CyclerMaintenanceCompleted -= OnCyclerMaintenanceAdjustmentCompleted;
            _tcModule.ErrorOccurred -= OnErrorOccurred;

        }
    }
}
