/*
 * Moves a plate into a thermocycler module and runs its temperature profile there. RunAsync first
 * transports the plate on a background task: it retrieves the plate unless it already sits in a
 * transition module, then stores it into the module. A continuation then clamps the plate, enables
 * thermo control and walks the cycle groups, repetitions and steps. For each step it sets gradient
 * temperatures, waits for the module's TemperatureReached event and soaks for the step's duration.
 * Module events share fields with that loop: temperature logs are filed as ramping or soaking
 * readings per step, and error or restart events record an exception and abort. A watchdog thread
 * polls the module each second, and AbortSpecificModule blocks until CyclingProcess has finished
 * its cleanup.
 */
using Flash.Common.ServiceResponse;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.DataModel.Profile;
using Flash.DataModel.Tasks;
using Flash.Features.Debugging.ExecutionTimeCounters;
using Flash.Features.Debugging.ExecutionTimeCounters.Extensions;
using Flash.Features.Debugging.ExecutionTimeCounters.SafeWrapper;
using Flash.Features.LowLevel.AuditTrail.Abstractions;
using Flash.Features.LowLevel.InstrumentBuilder.Abstractions;
using Flash.Helpers.Debugging.ExecutionTimeCounters;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Module.BarcodeScanner.Abstractions;
using Flash.Module.Common;
using Flash.Module.Hand;
using Flash.Module.Thermocycler;
using Flash.Storages.PlateStore.Abstractions;
using Talbetra.Dali.DriverBase;
using Talbetra.Flash.Common.DataStructure;
using Talbetra.Flash.Common.DeviceDriver.Devices.PCR;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.ThermoController;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ThermocycleCommand;

/// <summary>
/// Its state is touched from the command's own thread, from module event handlers and from the
/// watchdog thread, so the wait handles and flags below coordinate those threads.
/// </summary>
public class ThermocycleCommand :
    PrimerThermocyclerImagerCommandBase<
        ThermocycleTask,
        ITCModule,
        TCModuleState,
        Commands.Notifiers.ITriggerNotifier>
{
    /// <summary>
    /// CyclingProcess waits on this after enabling thermo control. StartCyclingProcess sets it on
    /// the first temperature log, and AbortSpecificModule sets it so an abort does not sit out the
    /// timeout.
    /// </summary>
    private readonly AutoResetEvent _waitForLogToStartCycling;
    /// <summary>
    /// Auto-reset, so each successful WaitOne consumes one Set. A Set made while no one is waiting
    /// stays pending and releases the next wait.
    /// </summary>
    private readonly AutoResetEvent _waitForTemperatureToBeReached;
    /// <summary>
    /// Finished per-step logs. A step's log is appended when a different profile/step/iteration
    /// starts, and the last one is appended at the end of the sequence.
    /// </summary>
    private readonly List<CyclingConsolidatedLogs> _consolidatedTempLogs;
    /// <summary>
    /// Manual-reset: once CyclingProcess sets it in its finally block, it stays signaled, so every
    /// AbortSpecificModule caller returns.
    /// </summary>
    private readonly ManualResetEvent _waitForCleanUp;
    /// <summary>
    /// Guards _exception and _abortedByException in HandleException, which can be reached from
    /// module events, the soak loop and the watchdog.
    /// </summary>
    private readonly object _exceptionLock;
    private readonly string _plateUuid;
    private readonly string _plateRunBy;
    private readonly IAuditTrailService _auditTrailService;
    /// <summary>
    /// Becomes true on the first HandleException, so Abort runs at most once through that path;
    /// later exceptions only replace _exception.
    /// </summary>
    private bool _abortedByException;
    /// <summary>
    /// True from the first log until a log with a different DutyMinutes arrives. While it is true,
    /// OnUpdateTemperatureLogs counts seconds from the first DutyCounter instead of using the raw
    /// counter.
    /// </summary>
    private bool _isFirstLogMinute;
    /// <summary>
    /// Loop condition of WatchDog. CyclingProcess clears it before waiting for the watchdog task.
    /// </summary>
    private bool _keepAlive;
    /// <summary>
    /// True only while RunSoakSequence is walking steps; OnThermoControllerReStarted ignores
    /// restarts at other times.
    /// </summary>
    private bool _sequenceRunning;
    private byte _firstLogDutyCtr;
    /// <summary>
    /// Wall-clock time of the first log. AddTemperatureData builds every timestamp as this plus
    /// (DutyMinutes − _firstDutyMinutes) minutes plus the computed second.
    /// </summary>
    private DateTime _offset;
    /// <summary>
    /// Holds the failure to rethrow from CyclingProcess. While it is non-null, the finally block
    /// skips disabling thermo control and cooling down.
    /// </summary>
    private Exception? _exception;
    private CyclingConsolidatedLogs? _latestConsolidatedLogs;
    private TCFinalTemperaturesDto? _reachedTemperature;
    /// <summary>
    /// -1 means not cycling, and temperature logs are ignored. OnRampingStarted moves it from -1 to
    /// 0, and IncreaseActionCounter then adds one before and after each temperature wait, so an
    /// even value means ramping and an odd value means soaking. Trace: the first step's pre-wait
    /// increment leaves -1, the RampingStarted event gives 0 (ramping), and the reached event gives
    /// 1 (soaking). The second step gives 2 (ramping), then 3 (soaking).
    /// </summary>
    private int _actionCounter;
    /// <summary>
    /// These three indices locate the current step. They key the consolidated logs and are stored
    /// as the task's LastIteration.
    /// </summary>
    private int _cyclingProfileIndex;
    private int _cyclingStepIndex;
    private int _repetition;
    private uint _firstDutyMinutes;

    public ThermocycleCommand(
        IHandModule psrModule,
        ITCModule thermoCyclerModule,
        ThermocycleTask task,
        PlatePosition currentPlatePos,
        Commands.Notifiers.ITriggerNotifier notifier,
        IEnumerable<ITCModule> thermoCyclerModules,
        IBarcodeScannerModule barcodeScannerModule,
        ICSWLogger logger,
        IAuditTrailService auditTrailService,
        IMessageBus messageBus, IBarcodesTracker barcodesTracker)
        : base(
               psrModule,
               task,
               currentPlatePos,
               thermoCyclerModule,
               notifier,
               thermoCyclerModules,
               barcodeScannerModule,
               logger,
               messageBus,
               barcodesTracker)
    {
        // All wait handles start unsignaled, so each first WaitOne blocks until an event or an
        // abort sets it.
        _waitForTemperatureToBeReached = new AutoResetEvent(false);
        _waitForLogToStartCycling = new AutoResetEvent(false);
        _waitForCleanUp = new ManualResetEvent(false);
        _consolidatedTempLogs = new List<CyclingConsolidatedLogs>();
        _latestConsolidatedLogs = null;

        // Stays -1 until the module reports the first ramping start, so logs that arrive before
        // cycling are dropped.
        _actionCounter = -1;
        _keepAlive = true;
        _isFirstLogMinute = false;
        _sequenceRunning = false;

        _auditTrailService = auditTrailService;
        _plateUuid = task.PlateInfo.Uuid;
        _plateRunBy = task.PlateInfo.RunSequenceBy;

        _exceptionLock = new object();
        _abortedByException = false;
    }

    /// <summary>
    /// Prefix for every log line of this command, identifying the plate barcode and the module.
    /// </summary>
    protected override string BarcodeSection => $"[Barcode:{CommandTask.PlateInfo.Barcode}], {Module.Name}";

    protected override ServiceResponseCode TaskAbortedErrorCode => ServiceResponseCode.ThermocyclerTaskAborted;

    public override Task RunAsync()
    {
        // Copies an abort made before the command started, so the Retrieve override and the
        // cycling branch are both skipped.
        Aborted = CommandTask.HasBeenAborted;
        BookModule();

        _logger.LogInfoForLogAnalyzer($"{BarcodeSection} Start. {TaskState.Started}");

        _auditTrailService.AuditThermocyclerUsed(_plateUuid,
                                                 _plateRunBy,
                                                 Module.ID.ToString(),
                                                 Module.ThermoController.GetSerialNumber());

        NotifyTransportStart();

        // The root counter spans transport and cycling. FinishCounting and the report happen only
        // in the cycling branch's finally block.
        SafeExecutionTimeCounter executionTimeCounter = new(new ExecutionTimeCounter());
        var thermocyclingCommandCounter = executionTimeCounter.StartRootCounter("Thermocycling Command", "total-thermocycling-command-all");

        // Two stages: transport on Task.Run, then a continuation that runs once transport
        // completes. Transport errors are caught inside the first stage, so the continuation still
        // runs unless the shutdown token is canceled.
        return Task
            .Run(() =>
            {
                try
                {
                    // A plate that is already in a transition module needs no retrieve, only the
                    // store below.
                    var isInTransition = CurrentPlatePosition.Module.ModuleType == ModuleType.Transition;
                    _logger.LogInfoForLogAnalyzer($"{BarcodeSection} {(isInTransition ? "No need to retrieve. Plate already in " : "Retrieve plate from ")} {CurrentPlatePosition}");

                    if (!isInTransition)
                    {
                        using (thermocyclingCommandCounter.StartSubCounterScope($"Retrieve plate from {CurrentPlatePosition.Module.Name}", "plate-retrieve"))
                        {
                            Retrieve(CurrentPlatePosition);
                        }
                    }

                    UnBookPlateOrigin();

                    PlatePosition positionTo = new(Module);
                    _logger.LogInfoForLogAnalyzer($"{BarcodeSection} Store plate to {positionTo}");
                    using (thermocyclingCommandCounter.StartSubCounterScope($"Store plate to {positionTo}", "plate-store"))
                    {
                        // Computed before storing, from whether the module already reports a
                        // plate.
                        var withoutAlternativeUnClamp = !Module.HasPlate();
                        Store(positionTo, withoutAlternativeUnClamp);
                    }
                }
                catch (Exception e)
                {
                    // Transport exceptions are logged and passed to HandleTransportError instead
                    // of propagating; the continuation then checks the task state.
                    _logger.LogException(e.Message, e);

                    HandleTransportError(e);
                }
                finally
                {
                    // Persists an abort from either source into the task before the
                    // after-transport step.
                    CommandTask.HasBeenAborted = Aborted || AbortedDuringTransport;
                    AfterRetrieveAndStorePlate();
                }
            }, SoftwareShutdownTokenSource.Token)
            .ContinueWith(_ =>
            {
                try
                {
                    // A faulted task skips cycling and the state assignment, but the finally block
                    // still runs AfterCommandExecution.
                    if (CommandTask.State == TaskState.Faulted)
                    {
                        return;
                    }

                    // An abort seen here happened before or during transport, so it is recorded as
                    // a transport abort.
                    if (Aborted)
                    {
                        AbortedDuringTransport = true;
                    }

                    if (!Aborted && !Interrupted)
                    {
                        // Cycling runs only if the command is neither aborted nor interrupted
                        // after transport.
                        ProcessRunning = true;

                        _logger.LogInfoForLogAnalyzer($"{BarcodeSection} Start. {TaskState.Running}");
                        NotifyTaskStart();

                        try
                        {
                            using var counter = thermocyclingCommandCounter.StartSubCounterScope($"Thermocycling process", $"thermocycling-process");

                            CyclingProcess(counter);
                        }
                        finally
                        {
                            _logger.LogInfo($"{BarcodeSection}. Thermocycling - estimated step time: {TimeSpan.FromMilliseconds(CommandTask.TaskProgressInfo.EstimatedTotalStepTime)}");

                            thermocyclingCommandCounter.FinishCounting();

                            executionTimeCounter.FinishAndGenerateReport(_logger);
                        }
                    }

                    // Maps flags to the final state. Aborted with AbortedDuringTransport gives
                    // FinishedAfterAbortDuringTransport, Aborted alone gives Aborted, Interrupted
                    // gives Stopped, and anything else gives Finished. Since the flag above was
                    // set whenever Aborted was true, only an abort raised after that point ends in
                    // Aborted.
                    CommandTask.State = Aborted ? AbortedDuringTransport ? TaskState.FinishedAfterAbortDuringTransport : TaskState.Aborted
                                                : Interrupted ? TaskState.Stopped
                                                              : TaskState.Finished;
                }
                catch (Exception e)
                {
                    // Exceptions rethrown by CyclingProcess, including device errors and timeouts,
                    // end here.
                    _logger.LogException(e.Message, e);

                    HandleError(e);
                }
                finally
                {
                    AfterCommandExecution();
                    _logger.LogInfoForLogAnalyzer($"{BarcodeSection} End ({CommandTask.State}).");
                }
            }, SoftwareShutdownTokenSource.Token);
    }

    public override void InstrumentShutdownAbort()
    {
        _logger.LogInfoForLogAnalyzer($"{BarcodeSection} Abortion due to instrument shut down requested.");
        base.InstrumentShutdownAbort();
    }

    /// <summary>
    /// The order matters. Canceling the token ends Soak and WatchDog delays, and the two Sets wake
    /// any pending temperature or first-log wait. Only then does it block, without a timeout, until
    /// CyclingProcess sets the cleanup event.
    /// </summary>
    protected override void AbortSpecificModule()
    {
        _logger.LogInfoForLogAnalyzer($"{BarcodeSection} Abort requested.");
        TokenSource.Cancel();
        _waitForTemperatureToBeReached.Set();
        _waitForLogToStartCycling.Set();
        _logger.LogInfoForLogAnalyzer($"{BarcodeSection} wait for abort process.");
        _waitForCleanUp.WaitOne();
        _logger.LogInfoForLogAnalyzer($"{BarcodeSection} Aborted.");
    }

    /// <summary>
    /// Skips the move entirely when the command is already aborted or interrupted.
    /// </summary>
    protected override void Retrieve(PlatePosition positionFrom, bool useAlternativeUnClamp = false, bool isSensorCheck = false)
    {
        if (!Aborted && !Interrupted)
        {
            base.Retrieve(positionFrom, useAlternativeUnClamp, isSensorCheck);
        }
    }

    /// <summary>
    /// Files one log record into the current step's log. The action counter's parity picks ramping
    /// or soaking, and the six sensor values get timestamps 100 ms apart ending at the computed
    /// time. Example: first log at DutyMinutes 10 and a record at DutyMinutes 12 with second 5 give
    /// _offset + 2 min 5 s for R2, and 500 ms earlier for L0.
    /// </summary>
    private void AddTemperatureData(TemperatureLoggingData logs, int second)
    {
        Stopwatch stopwatch = new Stopwatch();
        stopwatch.Start();

        // Nothing is stored until UpdateLatestConsolidatedLogsIfNeeded has created a step log.
        if (_latestConsolidatedLogs == null)
        {
            return;
        }

        uint diff = logs.DutyMinutes - _firstDutyMinutes;
        // TimeSpan normalizes the parts, so a second value above 59 rolls into the minutes.
        TimeSpan timestamp = new(0, (int)diff, second);

        if ((_actionCounter & 1) == 0)
        {
            _latestConsolidatedLogs.Measurement.Ramping.Add(new TemperatureLog(logs.TemperatureL0, _offset.Add(timestamp).AddMilliseconds(-500)));
            _latestConsolidatedLogs.Measurement.Ramping.Add(new TemperatureLog(logs.TemperatureL1, _offset.Add(timestamp).AddMilliseconds(-400)));
            _latestConsolidatedLogs.Measurement.Ramping.Add(new TemperatureLog(logs.TemperatureL2, _offset.Add(timestamp).AddMilliseconds(-300)));
            _latestConsolidatedLogs.Measurement.Ramping.Add(new TemperatureLog(logs.TemperatureR0, _offset.Add(timestamp).AddMilliseconds(-200)));
            _latestConsolidatedLogs.Measurement.Ramping.Add(new TemperatureLog(logs.TemperatureR1, _offset.Add(timestamp).AddMilliseconds(-100)));
            _latestConsolidatedLogs.Measurement.Ramping.Add(new TemperatureLog(logs.TemperatureR2, _offset.Add(timestamp)));
        }
        else
        {
            _latestConsolidatedLogs.Measurement.Soaking.Add(new TemperatureLog(logs.TemperatureL0, _offset.Add(timestamp).AddMilliseconds(-500)));
            _latestConsolidatedLogs.Measurement.Soaking.Add(new TemperatureLog(logs.TemperatureL1, _offset.Add(timestamp).AddMilliseconds(-400)));
            _latestConsolidatedLogs.Measurement.Soaking.Add(new TemperatureLog(logs.TemperatureL2, _offset.Add(timestamp).AddMilliseconds(-300)));
            _latestConsolidatedLogs.Measurement.Soaking.Add(new TemperatureLog(logs.TemperatureR0, _offset.Add(timestamp).AddMilliseconds(-200)));
            _latestConsolidatedLogs.Measurement.Soaking.Add(new TemperatureLog(logs.TemperatureR1, _offset.Add(timestamp).AddMilliseconds(-100)));
            _latestConsolidatedLogs.Measurement.Soaking.Add(new TemperatureLog(logs.TemperatureR2, _offset.Add(timestamp)));
        }

        stopwatch.Stop();
        _logger.LogInfoForLogAnalyzer($"{BarcodeSection} overshooting - elapsed time in ms: {stopwatch.ElapsedMilliseconds}");
    }

    /// <summary>
    /// Runs the cycling on the command's continuation thread. The hand is released first so the
    /// next task can start while the plate cycles. The sequence is clamp, subscribe, enable and
    /// wait for the first log, start the watchdog, then run the soak sequence. Whatever happens,
    /// the finally block stops the watchdog, cleans up and signals _waitForCleanUp before
    /// rethrowing.
    /// </summary>
    private void CyclingProcess(ITimeSubCounterCreator counterCreator)
    {
        HandModule.BookedBy = null;
        Notifier.TriggerProcessNextTask();

        Task? keepAliveTask = null;

        try
        {
            _logger.LogInfoForLogAnalyzer($"{BarcodeSection} Start clamping");
            using (counterCreator.StartSubCounterScope("Module clamp"))
            {
                Module.Clamp();
            }

            // Subscribing before enabling ensures the first log after enabling reaches
            // StartCyclingProcess.
            SubscribeThermoEvent();

            _logger.LogInfoForLogAnalyzer($"{BarcodeSection} Enabling thermo output");
            using (counterCreator.StartSubCounterScope("EnableThermoControl()"))
            {
                Module.EnableThermoControl();

                // Waits up to EnableTimeout seconds. An abort also sets this event, so the call
                // then returns true without a log.
                bool threadStarted = _waitForLogToStartCycling.WaitOne(TimeSpan.FromSeconds(Module.ThermoController.EnableTimeout));
                if (!threadStarted)
                {
                    Module.SetFault(ServiceResponseCode.PCRControllerEnableTimeout);
                    throw new ServiceResponseException($"System did not receive temperature log after enabling ThermoController for {Module.ThermoController.EnableTimeout} seconds.",
                                                       ServiceResponseCode.PCRControllerEnableTimeout);
                }
            }

            // The watchdog gets its own long-running thread because it blocks on device calls and
            // delays for the whole sequence.
            keepAliveTask = Task.Factory.StartNew(() => WatchDog(TokenSource.Token), TaskCreationOptions.LongRunning);

            // Resets to -1 so that only a RampingStarted event raised after this point starts
            // counting.
            _actionCounter = -1;

            using (var counter = counterCreator.StartSubCounterScope("RunSoakSequence()", "soak-sequence"))
            {
                RunSoakSequence(counter);
            }
        }
        catch (Exception e)
        {
            // Stored rather than rethrown, so cleanup below runs first.
            _exception = e;
        }
        finally
        {
            // Stops the watchdog loop and makes later logs be ignored before anything is torn
            // down.
            _keepAlive = false;
            _actionCounter = -1;
            CommandTask.LastIteration = GetCurrentCycleIndexIteration();

            // WatchDog catches its own exceptions, so this wait only blocks until its loop exits.
            keepAliveTask?.Wait();

            // Thermo control is disabled and cooled down only on a run with no recorded error.
            if (_exception == null)
            {
                _logger.LogInfoForLogAnalyzer($"{BarcodeSection} Disabling thermo output control.");
                using (counterCreator.StartSubCounterScope("DisableThermoControl"))
                {
                    Module.DisableThermoControl();
                }

                _logger.LogInfoForLogAnalyzer($"{BarcodeSection} Cooling down.");
                using (counterCreator.StartSubCounterScope("Cooldown"))
                {
                    Module.CoolingDown();
                }
            }

            // Unsubscribing before signaling cleanup keeps handlers from touching state after an
            // aborting thread resumes.
            UnsubscribeThermoEvent();
            _waitForCleanUp.Set();

            _logger.LogInfo($"waitForCleanUp was set");

            if (_exception != null)
            {
                // Rethrown to the RunAsync continuation, which logs it and calls HandleError.
                throw _exception;
            }
        }
    }

    private ThermoCycleIteration GetCurrentCycleIndexIteration()
    {
        return new ThermoCycleIteration(_cyclingProfileIndex, _repetition, _cyclingStepIndex);
    }

    /// <summary>
    /// The first exception triggers Abort. Later ones only overwrite _exception and log a warning,
    /// so the last exception is the one rethrown.
    /// </summary>
    private void HandleException(Exception e)
    {
        lock (_exceptionLock)
        {
            _exception = e;
            if (!_abortedByException)
            {
                _abortedByException = true;
                Abort();
            }
            else
            {
                _logger.LogWarn($"Exception already occurred on {Module.Name}. Abort won't be performed second time.");
            }
        }
    }

    /// <summary>
    /// Has no effect until OnRampingStarted has moved the counter off -1.
    /// </summary>
    private void IncreaseActionCounter()
    {
        if (_actionCounter < 0)
        {
            return;
        }

        _actionCounter++;
    }

    private void OnErrorOccurred(object sender, ServiceResponseCode e)
    {
        var error = $"Error Event Received ({e}). Abort task.";
        _logger.LogInfoForLogAnalyzer($"{BarcodeSection} {error}");

        HandleException(new ServiceResponseException(error, e));
    }

    /// <summary>
    /// Acts only on the first ramping start after the counter was reset; later events are ignored,
    /// because IncreaseActionCounter drives the counter from then on.
    /// </summary>
    private void OnRampingStarted(object sender, EventArgs e)
    {
        if (_actionCounter > -1)
        {
            return;
        }

        _actionCounter++;
    }

    private void OnTemperatureReached(object? sender, TCFinalTemperaturesDto? e)
    {
        // Kept for the log line written after the wait returns.
        _reachedTemperature = e;
        _waitForTemperatureToBeReached.Set();
    }

    /// <summary>
    /// A restart outside the sequence is ignored. During the sequence it records a
    /// PCRControllerRestarted exception and aborts.
    /// </summary>
    private void OnThermoControllerReStarted(object sender, EventArgs e)
    {
        if (!_sequenceRunning)
        {
            return;
        }

        _logger.LogInfoForLogAnalyzer($"{BarcodeSection} Device restarted in the middle of soaking sequence.");
        _exception = new ServiceResponseException("Device restarted in the middle of soaking sequence.", ServiceResponseCode.PCRControllerRestarted);
        Abort();
    }

    /// <summary>
    /// Also runs for the first log, before StartCyclingProcess has set the baseline; the counter is
    /// still -1 then, so that log is ignored here.
    /// </summary>
    private void OnUpdateTemperatureLogs(object? sender, TemperatureLoggingData logs)
    {
        Stopwatch stopwatch = new Stopwatch();
        stopwatch.Start();

        if (_actionCounter < 0)
        {
            _logger.LogInfoForLogAnalyzer($"{BarcodeSection} Temperature logs received while the system is not in cycling process ( dutyMinute:{logs.DutyMinutes} dutyCtr:{logs.DutyCounter} ignored ).");
        }
        else
        {
            int second = logs.DutyCounter;

            // During the first minute, seconds are counted from the first log. Example: a first
            // DutyCounter of 37 and a current value of 40 in the same minute give second 1 + 40 −
            // 37 = 4.
            if (_isFirstLogMinute)
            {
                if (logs.DutyMinutes == _firstDutyMinutes)
                {
                    second = 1 + logs.DutyCounter - _firstLogDutyCtr;
                }
                else
                {
                    _isFirstLogMinute = false;
                }
            }

            AddTemperatureData(logs, second);
        }

        stopwatch.Stop();
        _logger.LogInfoForLogAnalyzer($"{BarcodeSection} overshooting - Elapsed time in ms: {stopwatch.ElapsedMilliseconds}");
    }

    /// <summary>
    /// Walks the profile after the module's over/undershoot function has expanded it. Consecutive
    /// groups that share an Index count as one profile: _repetition continues and
    /// numberOfRepetition accumulates. Example: two entries with Index 2 and NumberOfCycles 3 and 2
    /// run repetitions 0–2 out of 3, then 3–4 out of 5.
    /// </summary>
    private void RunSoakSequence(ITimeSubCounterCreator counterCreator)
    {
        _sequenceRunning = true;
        _logger.LogInfoForLogAnalyzer($"{BarcodeSection} soaking sequence start.");

        IReadOnlyList<ThermocycleProfileCycling> cyclesCopy = Module.OverUndershootFunction.GetCyclesWithOverUndershoot(CommandTask.Cycles);

        int numberOfRepetition = 0;
        // The first step's deltas are measured against the module's minimum ambient temperature at
        // every position.
        TemperatureArray lastTemp = new(Module.MinAmbientTemp);
        _cyclingProfileIndex = -1;
        foreach (var cycleGroup in cyclesCopy)
        {
            if (_cyclingProfileIndex != cycleGroup.Index)
            {
                _repetition = 0;
                numberOfRepetition = 0;
            }

            _cyclingProfileIndex = cycleGroup.Index;
            numberOfRepetition += cycleGroup.NumberOfCycles;

            for (; _repetition < numberOfRepetition; _repetition++)
            {
                foreach (var cycle in cycleGroup.CyclingSteps)
                {
                    _cyclingStepIndex = cycle.Index;

                    // Checked before each step, so an abort leaves without flushing the current
                    // step log.
                    if (Aborted)
                    {
                        return;
                    }

                    // Pairs each target with the previous temperature at the same position. The
                    // largest absolute change picks the wait target and the log label. Example:
                    // previous [60, 60] and target [95, 94] give deltas 35 and 34, so the wait
                    // uses 95, labeled RampingUp by 35.
                    var tempDiff = cycle.TemperatureArray.Temperatures
                        .Select((temperature, index) => new
                        {
                            temperature,
                            delta = temperature - lastTemp.Temperatures[index]
                        });

                    var sortedTempDiff = tempDiff
                        .OrderByDescending(c => Math.Abs(c.delta))
                        .First();

                    string state = sortedTempDiff.delta > 0 ? "RampingUp" : "RampingDown";
                    float diff = Math.Abs(sortedTempDiff.delta);

                    // Must run before the increment so the new step's log exists before its
                    // ramping logs arrive.
                    UpdateLatestConsolidatedLogsIfNeeded();
                    IncreaseActionCounter();

                    Console.WriteLine($"THERMOCYCLING :: Group: {cycleGroup.Index + 1} | {cycle} | rep. {_repetition + 1}/{numberOfRepetition}");

                    Module.SetGradientTemperature(cycle.TemperatureArray.Temperatures, cycle.RampingSpeed);
                    _logger.LogInfoForLogAnalyzer($"{BarcodeSection} wait for temperature to be reached.");

                    if (cycle.OverUnderShoot != OverUnderShootEnum.NoOverUnderShoot)
                    {
                        _logger.LogInfo($"{cycle.OverUnderShoot.ToString()} step. " +
                                        (cycle.IsAllTemperaturesSame ?
                                            $"Temperature: {cycle.TemperatureArray.Temperatures.First().ToString()}°C" :
                                            $"{cycle.TemperatureArray.Temperatures}"));
                    }

                    using (counterCreator.StartSubCounterScope($"WaitForTemperatureToBeReached() {state} by {diff} to {cycle.TemperatureArray}"))
                    {
                        WaitForTemperatureToBeReached(sortedTempDiff.temperature);
                    }

                    // Turns the counter odd, so logs from here until the next step are filed as
                    // soaking.
                    IncreaseActionCounter();

                    _logger.LogInfoForLogAnalyzer($"{BarcodeSection} " +
                                              $"Cycle: {cycleGroup.Index + 1}/{cyclesCopy.Count} " +
                                              $"Repetition: {_repetition + 1}/{numberOfRepetition} " +
                                              $"Temperature reached {_reachedTemperature}°C. " +
                                              $"Hold soaking for {cycle.Duration} second(s).");

                    // A zero or negative duration skips soaking; the step ends once the
                    // temperature is reached.
                    if (cycle.Duration > 0)
                    {
                        using (counterCreator.StartSubCounterScope($"Soak() duration: {cycle.Duration}s in {cycle.TemperatureArray}"))
                        {
                            Soak(cycle.Duration, TokenSource.Token);
                        }
                    }

                    // The whole array becomes the baseline for the next step's deltas.
                    lastTemp = cycle.TemperatureArray;
                }
            }
        }

        // Flushes the last step log unless an entry with the same key is already last in the list.
        if (_latestConsolidatedLogs != null)
        {
            var isLastDifferentFromCurrent = !_consolidatedTempLogs.Any() ||
                                                  (_consolidatedTempLogs.Last().CycleIndex != _latestConsolidatedLogs.CycleIndex ||
                                                   _consolidatedTempLogs.Last().Iteration != _latestConsolidatedLogs.Iteration ||
                                                   _consolidatedTempLogs.Last().CycleStepIndex != _latestConsolidatedLogs.CycleStepIndex);

            if (isLastDifferentFromCurrent)
            {
                _consolidatedTempLogs.Add(_latestConsolidatedLogs);
            }

            _latestConsolidatedLogs = null;
        }

        _logger.LogInfoForLogAnalyzer($"{BarcodeSection} soaking sequence end.");
        _sequenceRunning = false;
    }

    /// <summary>
    /// Sleeps in one-second slices so cancellation ends the soak early. A cancellation is
    /// swallowed; any other exception goes to HandleException.
    /// </summary>
    private void Soak(int durationInSecond, CancellationToken cancellationToken)
    {
        TimeSpan offset = TimeSpan.FromSeconds(1);
        try
        {
            for (int i = 0; i < durationInSecond; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                Task.Delay(offset, cancellationToken).Wait(cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogException(ex.Message, ex);
            HandleException(ex);
        }
    }

    /// <summary>
    /// One-shot handler: it records the time and duty counters of the first log as the baseline,
    /// releases CyclingProcess and unsubscribes itself.
    /// </summary>
    private void StartCyclingProcess(object? sender, TemperatureLoggingData e)
    {
        _offset = DateTime.Now;
        _isFirstLogMinute = true;
        _firstLogDutyCtr = e.DutyCounter;
        _firstDutyMinutes = e.DutyMinutes;
        _waitForLogToStartCycling.Set();
        Module.UpdateTemperatureLogs -= StartCyclingProcess;
    }

    private void SubscribeThermoEvent()
    {
        Module.RampingStarted += OnRampingStarted;
        Module.TemperatureReached += OnTemperatureReached;
        Module.ErrorOccurred += OnErrorOccurred;
        Module.UpdateTemperatureLogs += OnUpdateTemperatureLogs;

        // Subscribed after OnUpdateTemperatureLogs, so for the first log the ignore path runs
        // before the baseline is set.
        Module.UpdateTemperatureLogs += StartCyclingProcess;
        Module.ThermoControllerReStarted += OnThermoControllerReStarted;
    }

    private void UnsubscribeThermoEvent()
    {
        Module.RampingStarted -= OnRampingStarted;
        Module.TemperatureReached -= OnTemperatureReached;
        Module.ErrorOccurred -= OnErrorOccurred;
        Module.UpdateTemperatureLogs -= OnUpdateTemperatureLogs;

        Module.UpdateTemperatureLogs -= StartCyclingProcess;
        Module.ThermoControllerReStarted -= OnThermoControllerReStarted;
    }

    /// <summary>
    /// A step log is keyed by profile index, step index and 1-based iteration. If the current log
    /// has the same key it is kept; otherwise the old log is moved into the finished list and a new
    /// one is started.
    /// </summary>
    private void UpdateLatestConsolidatedLogsIfNeeded()
    {
        var stopwatch = new Stopwatch();
        stopwatch.Start();

        var currentIteration = _repetition + 1;
        if (_latestConsolidatedLogs != null &&
            _latestConsolidatedLogs.CycleIndex == _cyclingProfileIndex &&
            _latestConsolidatedLogs.Iteration == currentIteration &&
            _latestConsolidatedLogs.CycleStepIndex == _cyclingStepIndex)
        {
            stopwatch.Stop();
            _logger.LogInfoForLogAnalyzer($"{BarcodeSection} overshooting - skipping consolidated logs - elapsed in ms: {stopwatch.ElapsedMilliseconds}");
            return;
        }

        if (_latestConsolidatedLogs != null)
        {
            _consolidatedTempLogs.Add(_latestConsolidatedLogs);
        }

        _latestConsolidatedLogs = new CyclingConsolidatedLogs(_cyclingProfileIndex, _cyclingStepIndex, currentIteration);

        stopwatch.Stop();
        _logger.LogInfoForLogAnalyzer($"{BarcodeSection} overshooting - elapsed in ms: {stopwatch.ElapsedMilliseconds}");
    }

    private void WaitForTemperatureToBeReached(float targetTemp)
    {
        // The wait budget covers the longer distance from the target to either module limit at the
        // slowest ramp speed, scaled by a percentage. Example: MaxTemp 100, MinAmbientTemp 20 and
        // target 95 give 75 degrees; at 1.5 degrees per second that is 50 s, and 150 % makes it 75
        // s.
        var distance = Math.Max(Module.MaxTemp - targetTemp, targetTemp - Module.MinAmbientTemp);
        var waitTimeout = distance / Module.MinRampingSpeed;
        waitTimeout *= Module.ThermoController!.RampingTimeoutPercentage / 100F;

        // An abort sets this event, so the wait then returns true instead of timing out.
        bool success = _waitForTemperatureToBeReached.WaitOne(TimeSpan.FromSeconds(waitTimeout));
        if (!success)
        {
            Module.SetFault(ServiceResponseCode.PCRControllerHeatingUpTimeout);
            throw new ServiceResponseException($"Target temperature ({targetTemp}) is not reached after waiting for {waitTimeout} seconds", ServiceResponseCode.PCRControllerHeatingUpTimeout);
        }
    }

    /// <summary>
    /// Polls status (with a one-second handshake timeout), temperature and temperatures, then
    /// sleeps one second, until _keepAlive is cleared or the token is canceled. The stopwatch
    /// restarts each iteration, so each logged time is cumulative within that iteration.
    /// </summary>
    private void WatchDog(CancellationToken cancellationToken)
    {
        var keepAliveIterationDelay = TimeSpan.FromSeconds(1);
        var keepAliveHandshakeTimeout = TimeSpan.FromSeconds(1);
        var stopwatch = Stopwatch.StartNew();

        try
        {
            while (_keepAlive)
            {
                stopwatch.Restart();

                _logger.LogInfoForLogAnalyzer($"{BarcodeSection} Keep alive cycling process iteration started on Thread(Id,IsAlive,IsBg,IsOnTP): ({Thread.CurrentThread.ManagedThreadId},{Thread.CurrentThread.IsAlive},{Thread.CurrentThread.IsBackground},{Thread.CurrentThread.IsThreadPoolThread}");

                Module.GetThermoStatus(keepAliveHandshakeTimeout);
                _logger.LogInfoForLogAnalyzer($"{BarcodeSection} GetThermoStatus takes: {stopwatch.ElapsedMilliseconds}ms");

                Module.GetThermoTemperature();
                _logger.LogInfo($"{BarcodeSection} GetThermoTemperature takes: {stopwatch.ElapsedMilliseconds}ms");

                Module.GetThermoCyclerTemperatures();
                _logger.LogInfo($"{BarcodeSection} GetThermoCyclerTemperatures takes: {stopwatch.ElapsedMilliseconds}ms");
                _logger.LogInfoForLogAnalyzer($"{BarcodeSection} Keep alive cycling process iteration finished in {stopwatch.ElapsedMilliseconds}ms. Thread(Id,IsAlive,IsBg,IsOnTP): ({Environment.CurrentManagedThreadId},{Thread.CurrentThread.IsAlive},{Thread.CurrentThread.IsBackground},{Thread.CurrentThread.IsThreadPoolThread}");

                Task.Delay(keepAliveIterationDelay, cancellationToken).Wait(cancellationToken);
                _logger.LogInfoForLogAnalyzer($"{BarcodeSection} Keep alive cycling process sleep time ended in {stopwatch.ElapsedMilliseconds}ms. Thread(Id,IsAlive,IsBg,IsOnTP): ({Environment.CurrentManagedThreadId},{Thread.CurrentThread.IsAlive},{Thread.CurrentThread.IsBackground},{Thread.CurrentThread.IsThreadPoolThread}");
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarn($"{BarcodeSection} Keep alive cycling process cancelled.");
        }
        catch (Exception e)
        {
            _logger.LogException($"{BarcodeSection} Keep alive cycling process error {e.Message}", e);

            // HandleException runs on a separate task so this thread can leave. CyclingProcess
            // waits for this thread before it sets the cleanup event.
            Task.Run(() => HandleException(e));
        }
        finally
        {
            stopwatch.Stop();
        }
    }
}
