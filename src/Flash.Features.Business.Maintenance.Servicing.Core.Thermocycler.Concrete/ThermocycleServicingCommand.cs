/*
 * Runs a long-lived thermocycler servicing command. RunAsync, ReturnAsync and StartHeating each
 * run their step on a thread-pool task through Run. Run logs the step, runs it and turns any
 * exception into ErrorCode, so callers read ErrorCode after awaiting instead of catching. Heating
 * is tracked separately in _heating with its own cancellation source, so IsHeating and
 * CancelHeatAsync work while the plate stays in the cycler. Each move builds a fresh
 * MovePlateCommand, waits for it, and throws ServiceResponseException when it ends in Error.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.MovePlateCommand;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Module.Thermocycler;
using Flash.Storages.PlateStore.Abstractions;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.ThermoController;

namespace Flash.Features.Business.Maintenance.Servicing.Core.Thermocycler.Concrete
{
    /// <summary>
    /// Thermocycler servicing with a plate: the plate goes from its drawer slot into the cycler and is clamped, may be
    /// heated there (the cycler's temperature logs of each heat are written to a CSV file under <see cref="LOGS_DIRECTORY" />),
    /// and goes back to the same slot. The maintenance container holds the command while the plate is in the cycler.
    /// The plate is moved by a <see cref="MovePlateCommand" />, which opens the cycler for the hand and closes it again
    /// once empty (its idle state).
    /// </summary>
    public class ThermocycleServicingCommand : ICommand
    {
        /// <summary>
        /// A relative path, so it resolves against the process's current directory.
        /// ServicingService reads the logs from the same constant.
        /// </summary>
        public const string LOGS_DIRECTORY = "Logs/ThermocyclerServicing";

        private readonly IModulesAccessor _modules;
        private readonly ITCModule _tcModule;
        private readonly IBarcodesTracker _barcodesTracker;
        private readonly IMessageBus _messageBus;
        private readonly ICSWLogger _logger;
        private readonly PlatePosition _cyclerPosition;
        /// <summary>
        /// Replaced by every StartHeating and null before the first one, which is why
        /// CancelHeatAsync uses the null-conditional.
        /// </summary>
        private CancellationTokenSource _heatCancellation;
        /// <summary>
        /// Starts as a completed task, so IsHeating is false and CancelHeatAsync returns at once
        /// before any heat has run.
        /// </summary>
        private Task _heating = Task.CompletedTask;

        public ThermocycleServicingCommand(IModulesAccessor modules, ITCModule tcModule, string barcode,
            PlatePositionAtDrawer drawerPosition, IBarcodesTracker barcodesTracker, IMessageBus messageBus, ICSWLogger logger)
        {
            _modules = modules;
            _tcModule = tcModule;
            _barcodesTracker = barcodesTracker;
            _messageBus = messageBus;
            _logger = logger;
            Barcode = barcode;
            DrawerPosition = drawerPosition;
            // Built once. It is the destination in RunAsync and the origin in ReturnAsync.
            _cyclerPosition = new PlatePosition(tcModule);
        }

        public string ModuleName => _tcModule.Name;

        public string Barcode { get; }

        public PlatePositionAtDrawer DrawerPosition { get; }

        /// <summary>
        /// Shared by every step, and each Run overwrites it. It therefore reflects only the last
        /// step that finished; a successful heat after a failed move, for example, resets it to
        /// Success.
        /// </summary>
        public ServiceResponseCode ErrorCode { get; private set; } = ServiceResponseCode.Success;

        public bool IsHeating => !_heating.IsCompleted;

        /// <summary>
        /// Brings the plate into the cycler and clamps it.
        /// </summary>
        public Task RunAsync()
        {
            return Task.Run(() => Run($"moving plate {Barcode} to {ModuleName}", () =>
            {
                MovePlate(DrawerPosition, _cyclerPosition);
                // The clamp runs only when MovePlate did not throw.
                _tcModule.Clamp();
            }));
        }

        /// <summary>
        /// Brings the plate back to its drawer slot; the cycler stands clamped again.
        /// </summary>
        public Task ReturnAsync()
        {
            return Task.Run(() => Run($"returning plate {Barcode} from {ModuleName}", () =>
                MovePlate(_cyclerPosition, DrawerPosition)));
        }

        /// <summary>
        /// Starts heating the plate; the heat ends after the hold duration (s) at the target temperature, or when cancelled.
        /// </summary>
        public void StartHeating(float targetTemperature, float rampingSpeed, int duration)
        {
            _heatCancellation = new CancellationTokenSource();
            // The token is captured before Task.Run, so this heat watches its own source even if a
            // later StartHeating replaces the field.
            CancellationToken token = _heatCancellation.Token;
            _heating = Task.Run(() => Run($"heating {ModuleName} to {targetTemperature} deg C", () =>
                Heat(targetTemperature, rampingSpeed, duration, token)));
        }

        public Task CancelHeatAsync()
        {
            _logger.LogInfo($"Thermocycler servicing: heating of {ModuleName} cancelled.");
            // Cancelling wakes either the WaitAny or the hold wait in Heat. The returned task
            // completes only after Heat's finally block has disabled thermo control.
            _heatCancellation?.Cancel();
            return _heating;
        }

        private void Heat(float targetTemperature, float rampingSpeed, int duration, CancellationToken token)
        {
            using var reached = new ManualResetEventSlim(false);
            Directory.CreateDirectory(LOGS_DIRECTORY);
            // The cycler name prefix on the file name is what ServicingService later matches with
            // its name-prefix pattern.
            string logPath = Path.Combine(LOGS_DIRECTORY, $"{ModuleName}_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
            // AutoFlush writes each row to the file as it is logged, so rows already logged are on
            // disk even if the heat ends by an exception.
            using var log = new StreamWriter(logPath) { AutoFlush = true };
            log.WriteLine("DutyMinutes;DutyCounter;L0;L1;L2;R0;R1;R2");

            void OnReached(object sender, TCFinalTemperaturesDto e) => reached.Set();
            void OnLog(object sender, TemperatureLoggingData e)
            {
                // The lock keeps rows from interleaving if log events arrive concurrently.
                // Invariant culture writes 25.5 and not 25,5, keeping the decimal separator the
                // same on every locale.
                lock (log)
                {
                    log.WriteLine(string.Join(";", e.DutyMinutes, e.DutyCounter,
                        string.Join(";", new[] { e.TemperatureL0, e.TemperatureL1, e.TemperatureL2, e.TemperatureR0, e.TemperatureR1, e.TemperatureR2 }
                            .Select(t => t.ToString(CultureInfo.InvariantCulture)))));
                }
            }

            // The handlers are attached before control is enabled and the set point sent, so an
            // early TemperatureReached is not missed.
            _tcModule.TemperatureReached += OnReached;
            _tcModule.UpdateTemperatureLogs += OnLog;
            // The cycler stays booked by this command for the whole heat. The finally block clears
            // it.
            _tcModule.BookedBy = this;
            try
            {
                _tcModule.EnableThermoControl();
                _tcModule.SetTemperature(targetTemperature, rampingSpeed);
                // Waits for whichever comes first: the target reached or cancellation. There is no
                // timeout, so without either the heat keeps waiting.
                WaitHandle.WaitAny(new[] { reached.WaitHandle, token.WaitHandle });
                if (!token.IsCancellationRequested)
                {
                    _logger.LogInfo($"Thermocycler servicing: {ModuleName} reached {targetTemperature} deg C, holding {duration} s.");
                    // The hold also ends early on cancellation. A duration of 60 waits up to 60 s,
                    // and 0 returns at once.
                    token.WaitHandle.WaitOne(TimeSpan.FromSeconds(duration));
                }
            }
            finally
            {
                // The finally block runs after a finished hold, a cancellation or an exception, so
                // the handlers are removed and thermo control is disabled in every case.
                _tcModule.TemperatureReached -= OnReached;
                _tcModule.UpdateTemperatureLogs -= OnLog;
                _tcModule.DisableThermoControl();
                _tcModule.BookedBy = null;
            }
        }

        private void MovePlate(PlatePosition from, PlatePosition to)
        {
            var move = new MovePlateCommand(_modules.HandModule, from, to,
                new MovePlateTask(new PlateInfo(Barcode, null, null, DrawerPosition), ReturnTaskType.AtDrawer, true),
                _modules.DrawerModules[DrawerPosition.Module.ID], null, _modules.ThermoCyclerModules,
                _modules.BarcodeScannerModule, _logger, _messageBus, _barcodesTracker);
            // Blocks the thread-pool thread of the calling step until the move ends.
            move.RunAsync().GetAwaiter().GetResult();
            // Only the Error state throws; any other end state counts as success.
            if (move.ProtocolTask.State == TaskState.Error)
            {
                throw new ServiceResponseException(move.ProtocolTask.ErrorMessage, move.ProtocolTask.ErrorCode);
            }
        }

        private void Run(string what, Action action)
        {
            _logger.LogInfo($"Thermocycler servicing: {what}.");
            try
            {
                action();
                ErrorCode = ServiceResponseCode.Success;
            }
            catch (ServiceResponseException e)
            {
                _logger.LogException($"Thermocycler servicing: {what} failed.", e);
                // An exception carrying Success is mapped to Failed, so a failed step never reads
                // as Success.
                ErrorCode = e.ResponseCode == ServiceResponseCode.Success ? ServiceResponseCode.Failed : e.ResponseCode;
            }
            catch (Exception e)
            {
                _logger.LogException($"Thermocycler servicing: {what} failed.", e);
                ErrorCode = ServiceResponseCode.Failed;
            }
        }
    }
}
