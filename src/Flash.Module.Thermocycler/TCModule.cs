/*
 * Drives a thermocycler module made of a clamping arm, a plate presence sensor and a thermal
 * controller, and offers clamping, temperature, maintenance, self-test and statistics operations.
 * Most public operations go through the base class's StateTransition chain, which lists the states
 * allowed beforehand and, for some operations, a state while running and a state afterwards.
 * Inside that chain, driver exceptions are logged and rethrown as ServiceResponseException with a
 * code chosen for the operation. Clamp motions run as named sequences through RunSequence, and
 * UnclampIteration picks the length of their iterative waits. Controller events are attached
 * during Initialize, detached and reattached around Restart, and forwarded as this module's own
 * events; error events also put the module into fault.
 */
using Flash.Common.ServiceResponse;
using Flash.Configuration;
using Flash.Configuration.Sequence;
using Flash.DataModel;
using Flash.DataModel.Modules;
using Flash.Driver;
using Flash.Features.Business.HardwareStatistics.Abstractions;
using Flash.Features.Business.Maintenance.SelfTesting.Abstractions;
using Flash.Features.LowLevel.Logging.Abstractions;
using Flash.Module.Common;
using Flash.Module.Thermocycler.FunctionalFeatures;
using Flash.Utils.Time;
using Talbetra.Flash.Driver;
using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.Diagnostics;
using Talbetra.Flash.Driver.Sensor;
using Talbetra.Flash.Driver.ThermoController;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Flash.Module.Thermocycler
{
    public partial class TCModule : ModuleWithSequence<TCSequence, TCModuleState>, ITCModule
    {
        /// <summary>
        /// GetThermoStatus uses this bound when its caller passes no timeout.
        /// </summary>
        private const long
            DEFAULT_THERMO_STATUS_TIMEOUT = 7200000; //milliseconds = 7200 seconds = 2 hours = 120 minutes.

        /// <summary>
        /// UnClamp, ShortUnClamp and IsReadyToUnclamp share this list, so unclamping is allowed
        /// only from Clamped.
        /// </summary>
        private readonly TCModuleState[] _unclampPrerequisite = {TCModuleState.Clamped};
        /// <summary>
        /// CanBeClamped checks against this list, so clamping is reported as possible only from
        /// Unclamped.
        /// </summary>
        private readonly TCModuleState[] _clampPrerequisite = {TCModuleState.Unclamped};

        private readonly IThermocyclerStatisticsService _statisticsService;
        private readonly IDelayer _delayer;
        /// <summary>
        /// Upper bound that SetUnclampIteration applies, which limits how far UnclampIteration can
        /// index into an iterative wait's periods.
        /// </summary>
        private readonly int _maxUnclampIteration;

        public event EventHandler RampingStarted;
        public event EventHandler ThermoControllerReStarted;
        public event EventHandler<CyclerMaintenanceCompletedEventArgs> CyclerMaintenanceCompleted;
        public event EventHandler<TCFinalTemperaturesDto> TemperatureReached;
        public event EventHandler<ServiceResponseCode> ErrorOccurred;
        public event EventHandler<TemperatureLoggingData> UpdateTemperatureLogs;

        public Axis1DArm ClamperArm { get; }

        public DetectionSensor PlatePresenceSensor { get; }

        public IOverUndershootFunction OverUndershootFunction { get; }

        public IThermoController ThermoController { get; }

        /// <summary>
        /// Index into SequenceIterativeWait.Periods in RunSequence, so it selects how long each
        /// iterative wait lasts; it changes only through SetUnclampIteration and
        /// ResetUnclampIteration.
        /// </summary>
        public int UnclampIteration { get; private set; }

        #region TEMP


        /// <summary>
        /// These limit properties read straight through to the controller on every access and are
        /// not cached here.
        /// </summary>
        public float MaxRampingSpeed
        {
            get { return ThermoController.MaxRampSpeed; }
        }

        public float MaxTemp
        {
            get { return ThermoController.MaxTemperature; }
        }

        public float MinAmbientTemp
        {
            get { return ThermoController.MinAmbientTemperature; }
        }

        public float MinRampingSpeed
        {
            get { return ThermoController.MinRampSpeed; }
        }

        public float MinTemp
        {
            get { return ThermoController.MinTemperature; }
        }

        /// <summary>
        /// Fault codes and state targets that the generic module base class uses when it reports
        /// errors or moves into or out of fault.
        /// </summary>
        public override ServiceResponseCode GenericErrorCode => ServiceResponseCode.TCError;

        public override ServiceResponseCode StillDetectedError => ServiceResponseCode.TCPlateStillDetectedError;

        public override ServiceResponseCode NotDetectedError => ServiceResponseCode.TCPlateNotDetectedError;

        protected override TCModuleState StateAfterClearFault => TCModuleState.Idle;

        protected override TCModuleState StateOnFault => TCModuleState.TCError;


        #endregion

        /// <summary>
        /// Clears the arm first and then the controller; if the arm throws, the controller's faults
        /// are left as they were.
        /// </summary>
        protected override void ClearDeviceFaults()
        {
            _logger.LogInfo($"Module, {Name}, Clearing {Name} devices.");

            //arm
            ClamperArm.ClearFaults();
            _logger.LogInfo($"Module, {Name}, Faults cleared.");

            //thermocontroller
            ThermoController.ClearFaults();
            _logger.LogInfo($"Module, {Name}, Faults cleared.");
        }

        /// <summary>
        /// The cast assumes the controller's diagnostic object is a CyclerDiagnosticInfo; any other
        /// type throws InvalidCastException here.
        /// </summary>
        protected override DiagnosticInfo GetDiagnosticInfo()
        {
            return new TCModuleDiagnosticInfo
            {
                Identifier = Name,
                Clamper = ClamperArm.GetDiagnosticInfo(),
                PlateDetectionSensor = PlatePresenceSensor.GetDiagnosticInfo(),
                Cycler = (CyclerDiagnosticInfo) ThermoController.GetDiagnosticInfo()
            };
        }

        /// <summary>
        /// Only the clamper arm has motors, so its motor list is the module's whole motor report.
        /// </summary>
        protected override IList<MotorDiagnosticInfo> GetMotorDiagnostics()
        {
            return ClamperArm.GetDiagnosticInfo().MotorDiagnostics.ToList();
        }

        /// <summary>
        /// Walks the sequence steps in order: waits block the calling thread, while homes and moves
        /// are started as tasks and all awaited together at the end, so motions queued before a
        /// wait can still be running during that wait.
        /// </summary>
        protected override void RunSequence(ModuleSequence moduleSequence, CancellationToken cancellationToken,
            SequenceOverrides overrides = null, string continueUntil = "")
        {
            // Collects the motor tasks so that Task.WaitAll can join them; a failed task surfaces
            // there as an AggregateException.
            var tasks = new List<Task>();

            foreach (var sequence in moduleSequence.Sequences)
            {
                // These are declared inside the loop body, so each iteration gets fresh variables
                // and a motion task started earlier keeps its own arm and axis.
                ISupportSequenceArm selectedArm = null;
                ArmAxes selectedAxis = default;

                // The stop check runs before logging and before the cancellation check, so the
                // named step is neither logged nor run. With the default empty name, a step whose
                // Name is empty would also stop the run here.
                if (sequence.Name == continueUntil)
                {
                    _logger.LogInfo($"Module={Name} Stop sequence {moduleSequence.SequenceFileName} at {continueUntil}");
                    break;
                }

                AddInnerLog($"{moduleSequence.SequenceFileName} :: {sequence.GetType().Name} :: {sequence}");

                // Cancellation is checked only between steps; once a step has started, it is not
                // interrupted by this check.
                if (cancellationToken.IsCancellationRequested)
                    break;

                LogSequence(sequence);

                switch (sequence)
                {
                    case SequenceWait sequenceWait:
                        HandleWaitSequence(sequenceWait, cancellationToken);
                        break;
                    case SequenceIterativeWait sequenceIterativeWait:
                        try
                        {
                            // The current UnclampIteration picks the delay. For example, with
                            // Periods {1000, 2000, 3000} and UnclampIteration 1, the wait is 2000
                            // ms.
                            var period = sequenceIterativeWait.Periods[UnclampIteration];
                            _delayer.DelayAsync(TimeSpan.FromMilliseconds(period), cancellationToken)
                                .Wait(cancellationToken);
                        }
                        catch (IndexOutOfRangeException)
                        {
                            // An index past the end falls back to the last period, so
                            // UnclampIteration 5 on {1000, 2000, 3000} waits 3000 ms. Empty
                            // Periods fall back to a fixed five-minute wait.
                            if (sequenceIterativeWait.Periods.Any())
                                _delayer
                                    .DelayAsync(TimeSpan.FromMilliseconds(sequenceIterativeWait.Periods.Last()),
                                        cancellationToken).Wait(cancellationToken);
                            else
                                _delayer.DelayAsync(TimeSpan.FromMinutes(5), cancellationToken).Wait(cancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                        }

                        break;
                    case SequenceMotorHome home:
                        //using closure variable from foreach will block the thread since it runs async
                        void HomeAxis()
                        {
                            // The local function reads selectedArm and selectedAxis only when it
                            // is invoked, so both must be assigned before Execute is called below.
                            selectedArm.Home(selectedAxis, true);
                        }

                        selectedArm = ClamperArm;
                        // The motor name from the sequence file is resolved to an axis on the
                        // clamper arm, which is the only arm that this module drives.
                        selectedAxis = selectedArm.GetAxisByMotorName(home.MotorName);
                        var taskHome = home.Execute(HomeAxis);
                        tasks.Add(taskHome);
                        break;
                    case SequenceMotorMove move:
                        //using closure variable from foreach will block the thread since it runs async
                        void MoveAxis()
                        {
                            // Also captures the pattern variable move, so each move task uses its
                            // own step's position, velocity and acceleration.
                            selectedArm.MoveAbsolute(selectedAxis, move.Position, move.Velocity, move.Acceleration, true);
                        }

                        selectedArm = ClamperArm;
                        selectedAxis = selectedArm.GetAxisByMotorName(move.MotorName);
                        var taskMove = move.Execute(MoveAxis);
                        tasks.Add(taskMove);
                        break;

                    default:
                        // Any step type other than wait, iterative wait, home or move aborts the
                        // run with NotSupportedException.
                        throw new NotSupportedException($"{GetType()} does not support sequence of type {sequence.GetType()}");
                }
            }

            // Blocks until every started motion finishes; if one or more fail, WaitAll throws
            // AggregateException after all of them complete.
            Task.WaitAll(tasks.ToArray());
        }



        /// <summary>
        /// Runs the base self-test first and then a communication check, in which a single status
        /// read stands for board connectivity.
        /// </summary>
        protected override void SelfTest(
            IProgress<InstrumentTestReport> progressReport,
            CancellationToken cancellationToken
        )
        {
            base.SelfTest(progressReport, cancellationToken);

            progressReport.Report(InstrumentTestReport.PreProcess($"# Cycler board COMM check"));

            // The outcome is written into the text of the report and not into its kind: the
            // finally block reports Success whether the read worked or not.
            string st = "";
            try
            {
                ThermoController.GetStatus();
                st = "SUCCESS";
            }
            catch (TeldedexDeviceException e)
            {
                // A device exception puts its ResultCode into the report. Any other exception is
                // logged and reported as unknown, and neither one reaches the caller.
                st = $"ERR {e.ResultCode}";
            }
            catch (Exception ex)
            {
                st = "ERR (UNKNOWN)";
                _logger.LogException("SelfTest Cycler GetStatus Error", ex);
            }
            finally
            {
                var rpt = InstrumentTestReport.Success(ThermoController.TCDeviceID + ": " + st);
                progressReport.Report(rpt);
            }

        }


        /// <summary>
        /// Homing serves as the clamper self-check. The finally block reports five motor values for
        /// each motor even when Home throws, and the exception still propagates after the reports.
        /// </summary>
        protected override void SelfTestExtended(
            IProgress<InstrumentTestReport> progressReport,
            CancellationToken cancelToken
        )
        {
            try
            {
                //ClaperArm self check is HOMING. So lets do that thing instead.
                this.Home();
            }
            finally
            {
                //lets just output arm values
                //report clamper arm states

                var info = ClamperArm.GetDiagnosticInfo();
                foreach (var mi in info.MotorDiagnostics)
                {
                    var strings = new[]
                    {
                        $"{mi.Identifier}: homeStatus=" + mi.HomeStatus,
                        $"{mi.Identifier}: homeFlag={mi.HomeFlagPosition}",
                        $"{mi.Identifier}: homePos={mi.HomePosition}",
                        $"{mi.Identifier}: posAfterHome={mi.PositionAfterHome}",
                        $"{mi.Identifier}: encoderPos={mi.EncoderPositionAfterHome}"
                    };
                    foreach (string rpt in strings)
                    {
                        progressReport.Report(InstrumentTestReport.Success(rpt));
                    }
                }
            }
        }


        /// <summary>
        /// Reports a single line with the sensor's current detection flag; the reading does not
        /// change the outcome of the test.
        /// </summary>
        protected override void SelfTestPlateSensorCheck(
            IProgress<InstrumentTestReport> progressReport,
            CancellationToken cancellationToken
        )
        {
            //detect plate sensor value
            var diag = PlatePresenceSensor.GetDiagnosticInfo();
            progressReport.Report(InstrumentTestReport.Success($"{diag.Identifier}: detects plate {diag.PlateDetected}"));
        }




        /// <summary>
        /// Values above the maximum are clamped and logged as a warning. For example, with a
        /// maximum of 3, passing 5 stores 3. Values at or below the maximum, including negative
        /// ones, are stored as given.
        /// </summary>
        public void SetUnclampIteration(int unclampIteration)
        {
            if (unclampIteration > _maxUnclampIteration)
            {
                _logger.LogWarn("Attempt to set UnClampIteration value higher than possible maximum. Check previous logic why this situation happen.");
                UnclampIteration = _maxUnclampIteration;
            }
            else
                UnclampIteration = unclampIteration;
        }

        /// <summary>
        /// Returns iterative waits to their first period.
        /// </summary>
        public void ResetUnclampIteration()
        {
            UnclampIteration = 0;
        }

        /// <summary>
        /// Allowed only while Clamped. Any driver exception becomes CyclerDriverError with the
        /// original exception kept as the inner exception.
        /// </summary>
        public void AbortCyclerMaintenance(CyclerMaintenanceType type)
        {
            StateTransition
                .Prerequisite.Any(TCModuleState.Clamped)
                .Execute(() =>
                {
                    try
                    {
                        ThermoController.AbortMaintenanceProcess(type);
                    }
                    catch (Exception e)
                    {
                        string message = $"Error occurred when aborting maintenance process of TCModule{ID}";
                        _logger.LogException(message, e);
                        throw new ServiceResponseException(message, ServiceResponseCode.CyclerDriverError, e);
                    }
                });
        }

        /// <summary>
        /// Runs the cooling sequence from Clamped, marking the module Cooling while it runs and
        /// Clamped afterwards. Failures are reported as GoToRestStateError.
        /// </summary>
        public void CoolingDown()
        {
            StateTransition.Prerequisite.Any(TCModuleState.Clamped)
                .Begin(TCModuleState.Cooling)
                .End(TCModuleState.Clamped)
                .Execute(() =>
                {
                    try
                    {
                        RunSequence(TCSequence.CoolingDown);
                    }
                    catch (Exception e)
                    {
                        string message = $"Error occurred while cooling down TCModule{ID}";
                        _logger.LogException(message, e);
                        throw new ServiceResponseException(message, ServiceResponseCode.GoToRestStateError, e);
                    }
                });
        }

        /// <summary>
        /// Counterpart of EnableThermoControl: it takes the module from Activated back to Clamped
        /// through Busy.
        /// </summary>
        public void DisableThermoControl()
        {
            StateTransition.Prerequisite.Any(TCModuleState.Activated)
                .Begin(TCModuleState.Busy)
                .End(TCModuleState.Clamped)
                .Execute(() =>
                {
                    try
                    {
                        ThermoController.Disable();
                    }
                    catch (Exception e)
                    {
                        string message = $"Error occurred when disabling TCModule{ID}";
                        _logger.LogException(message, e);
                        throw new ServiceResponseException(message, ServiceResponseCode.GoToRestStateError, e);
                    }
                });
        }

        /// <summary>
        /// Needs Clamped, like the other maintenance calls, and declares no Begin or End state.
        /// Driver errors become CyclerDriverError.
        /// </summary>
        public void EnableCalibrationCartridge()
        {
            StateTransition
                .Prerequisite.Any(TCModuleState.Clamped)
                .Execute(() =>
                {
                    try
                    {
                        ThermoController.EnableCalibrationCartridge();
                    }
                    catch (Exception e)
                    {
                        string message = $"Error occurred when enabling cartridge process of TCModule{ID}";
                        _logger.LogException(message, e);
                        throw new ServiceResponseException(message, ServiceResponseCode.CyclerDriverError, e);
                    }
                });
        }

        /// <summary>
        /// Mirror of EnableCalibrationCartridge, with the same guard and error code.
        /// </summary>
        public void DisableCalibrationCartridge()
        {
            StateTransition
                .Prerequisite.Any(TCModuleState.Clamped)
                .Execute(() =>
                {
                    try
                    {
                        ThermoController.DisableCalibrationCartridge();
                    }
                    catch (Exception e)
                    {
                        string message = $"Error occurred when disabling cartridge process of TCModule{ID}";
                        _logger.LogException(message, e);
                        throw new ServiceResponseException(message, ServiceResponseCode.CyclerDriverError, e);
                    }
                });
        }

        /// <summary>
        /// The only path shown from Clamped to Activated; SetTemperature and SetGradientTemperature
        /// need Activated, so this must be called before them.
        /// </summary>
        public void EnableThermoControl()
        {
            StateTransition.Prerequisite.Any(TCModuleState.Clamped)
                .Begin(TCModuleState.Busy)
                .End(TCModuleState.Activated)
                .Execute(() =>
                {
                    try
                    {
                        ThermoController.Enable();
                    }
                    catch (Exception e)
                    {
                        string message = $"Error occurred when enabling TCModule{ID}";
                        _logger.LogException(message, e);
                        throw new ServiceResponseException(message, ServiceResponseCode.GoToLidClosedStateError, e);
                    }
                });
        }

        /// <summary>
        /// Allowed in any state except Uninitialized. The driver call's result is not returned from
        /// this method.
        /// </summary>
        public void GetThermoCyclerCartridgeTemperatures()
        {
            StateTransition
                .Prerequisite.Except(TCModuleState.Uninitialized)
                .Execute(() =>
                {
                    try
                    {
                        ThermoController.GetCyclerCartridgeTemperatures();
                    }
                    catch (Exception e)
                    {
                        string message = $"Error occurred when Getting TCModule{ID} cycler cartridge temperatures";
                        _logger.LogException(message, e);
                        throw new ServiceResponseException(message, ServiceResponseCode.TCError, e);
                    }
                });
        }

        public void GetThermoCyclerTemperatures()
        {
            StateTransition
                .Prerequisite.Except(TCModuleState.Uninitialized)
                .Execute(() =>
                {
                    try
                    {
                        ThermoController.GetCyclerTemperatures();
                    }
                    catch (Exception e)
                    {
                        string message = $"Error occurred when Getting TCModule{ID} cycler temperatures";
                        _logger.LogException(message, e);
                        throw new ServiceResponseException(message, ServiceResponseCode.TCError, e);
                    }
                });
        }

        /// <summary>
        /// Returns the controller's maintenance status as a raw integer, with no mapping in
        /// between.
        /// </summary>
        public int GetThermoMaintenanceStatus()
        {
            return StateTransition
                .Prerequisite.Except(TCModuleState.Uninitialized)
                .Execute(() =>
                {
                    try
                    {
                        return ThermoController.GetCyclerMaintenanceStatus();
                    }
                    catch (Exception e)
                    {
                        string message = $"Error occurred when Getting TCModule{ID} status";
                        _logger.LogException(message, e);
                        throw new ServiceResponseException(message, ServiceResponseCode.TCError, e);
                    }
                });
        }

        public string GetCartridgeSerialNumber()
        {
            return StateTransition
                .Prerequisite.Except(TCModuleState.Uninitialized)
                .Execute(() =>
                {
                    try
                    {
                        return ThermoController.GetCartridgeSerialNumber();
                    }
                    catch (Exception e)
                    {
                        string message = $"Error occurred when Getting TCModule{ID} status";
                        _logger.LogException(message, e);
                        throw new ServiceResponseException(message, ServiceResponseCode.TCError, e);
                    }
                });
        }

        /// <summary>
        /// Runs the status read on a worker task bounded by the timeout, which defaults to two
        /// hours. A timeout is only logged, so the method returns normally while the read may still
        /// be running.
        /// </summary>
        public void GetThermoStatus(TimeSpan? timeout = null)
        {
            StateTransition.Prerequisite.Except(TCModuleState.Uninitialized)
                .Execute(() =>
                {
                    try
                    {
                        {
                            // Wrapped in a local function so that RunWithTimeout can run it on a
                            // thread-pool task.
                            void ReadStatus() => ThermoController.GetStatus();
                            this.RunWithTimeout(ReadStatus,
                                timeout ?? TimeSpan.FromMilliseconds(DEFAULT_THERMO_STATUS_TIMEOUT));
                        }
                    }
                    catch (Exception e)
                    {
                        string message = $"Error occurred when Getting TCModule{ID} status";
                        _logger.LogException(message, e);
                        throw new ServiceResponseException(message, ServiceResponseCode.TCError, e);
                    }
                });
        }

        public float GetThermoTemperature()
        {
            return StateTransition.Prerequisite.Except(TCModuleState.Uninitialized)
                .Execute(() =>
                {
                    try
                    {
                        return ThermoController.GetTemperature();
                    }
                    catch (Exception e)
                    {
                        string message = $"Error occurred when Getting TCModule{ID} temperature";
                        _logger.LogException(message, e);
                        throw new ServiceResponseException(message, ServiceResponseCode.TCError, e);
                    }
                });
        }

        /// <summary>
        /// Guarded read that needs initialization; exceptions from the sensor propagate unchanged.
        /// </summary>
        public bool HasPlate()
        {
            return StateTransition.Prerequisite.Except(TCModuleState.Uninitialized)
                .Execute(() => { return PlatePresenceSensor.IsDetected(); });
        }

        /// <summary>
        /// Unguarded variant that never checks state. It returns null and puts the code into
        /// resultCode when the sensor throws ServiceResponseException; other exception types still
        /// propagate.
        /// </summary>
        public bool? HasPlate(out ServiceResponseCode resultCode)
        {
            _logger.LogDebug($"Module, {Name} REQ ");

            resultCode = ServiceResponseCode.OK;
            bool? result = null;

            try
            {
                result =  PlatePresenceSensor.IsDetected();
            }
            catch (ServiceResponseException e)
            {
                resultCode = e.ResponseCode;
                _logger.LogException("Error occurred while getting plate sensor value", e);
            }

            _logger.LogDebug($"Module, {Name} RES value={result}, code={resultCode}");

            return result;
        }

        /// <summary>
        /// Checks for a plate and, only when none is seen in an open position, half-clamps and
        /// reads the sensor again. From Clamped or HalfClamped it returns the first reading without
        /// moving.
        /// </summary>
        public bool HasPlateAfterClamp()
        {
            return StateTransition.Prerequisite.Except(TCModuleState.Uninitialized).Execute(() =>
            {
                var hasPlate = PlatePresenceSensor.IsDetected();

                //must not be clamped/half-clamped
                if (CurrentState == TCModuleState.Clamped || CurrentState == TCModuleState.HalfClamped)
                {
                    return hasPlate;
                }

                // The finally block homes the clamper on both paths, including when the first
                // reading already found a plate, so the arm is returned after every probe from an
                // open position.
                try
                {
                    if (!hasPlate)
                    {
                        HalfClamp();
                        return PlatePresenceSensor.IsDetected();
                    }

                    return true;
                }
                finally
                {
                    Home();
                }
            });
        }


        /// <summary>
        /// Allowed only from Uninitialized. The controller is initialized before the arm, events
        /// are attached only after both succeed, and the uptime is recorded last from the
        /// controller's duty minutes.
        /// </summary>
        public void Initialize()
        {
            StateTransition
                .Prerequisite.Any(TCModuleState.Uninitialized)
                .Begin(TCModuleState.Busy)
                .End(TCModuleState.Idle)
                .Execute(() =>
                {
                    try
                    {
                        ThermoController.Initialize();
                        ClamperArm.Initialize();
                        SubscribeThermoEvent();
                        _statisticsService.UpdateControllerUpTime(ThermoController.CyclerDutyMinutes);
                    }
                    catch (Exception e)
                    {
                        _logger.LogException("Error occurred when initializing the TCModule", e);
                        throw new ServiceResponseException("Error occurred when initializing the TCModule",
                            ServiceResponseCode.InitializationError, e);
                    }
                });
        }

        /// <summary>
        /// Pure state check that changes nothing; it matches the guard that UnClamp and
        /// ShortUnClamp use.
        /// </summary>
        public bool IsReadyToUnclamp()
        {
            return _unclampPrerequisite.Any(e => e == CurrentState);
        }

        /// <summary>
        /// Pure state check against the single Unclamped entry.
        /// </summary>
        public bool CanBeClamped()
        {
            return _clampPrerequisite.Any(c => c == CurrentState);
        }

        /// <summary>
        /// Handlers are detached before the restart and reattached afterwards. Adding them without
        /// first removing them would attach each one twice and deliver every event twice.
        /// </summary>
        public void Restart()
        {
            StateTransition.Prerequisite.Except(TCModuleState.Uninitialized)
                .Execute(() =>
                {
                    try
                    {
                        UnsubscribeThermoEvent();
                        ThermoController.Restart();
                        SubscribeThermoEvent();
                    }
                    catch (TeldedexDeviceUnableToSendException e)
                    {
                        string message = $"Error occurred when restarting TCModule{ID}";
                        _logger.LogException(message, e);
                        throw new ServiceResponseException(message, ServiceResponseCode.CyclerDriverError, e);
                    }
                });
        }

        /// <summary>
        /// Task.Wait returns false when the time runs out and does not stop the task. A faulted
        /// task raises AggregateException, and its first inner exception is rethrown so callers see
        /// the driver's own exception type.
        /// </summary>
        public void RunWithTimeout(Action action, TimeSpan timeout)
        {
            Task t = Task.Run(action);

            try
            {
                bool res = t.Wait(timeout);
                if (!res)
                {
                    _logger.LogInfo($"On Module {Name} during GetThermoStatus - request timeout out");
                }
            }
            catch (AggregateException e)
            {
                if (e.InnerException != null)
                    throw e.InnerException;
            }

        }

        /// <summary>
        /// Needs Activated, so EnableThermoControl must come first. Driver errors map to
        /// CyclerStartError.
        /// </summary>
        public void SetTemperature(float temperature, float rampSpeed)
        {
            StateTransition
                .Prerequisite.Any(TCModuleState.Activated)
                .Execute(() =>
                {
                    try
                    {
                        ThermoController.SetTargetTemperature(temperature, rampSpeed);
                    }
                    catch (Exception e)
                    {
                        string message = $"Error occurred when Setting Temperature TCModule{ID}";
                        _logger.LogException(message, e);
                        throw new ServiceResponseException(message, ServiceResponseCode.CyclerStartError, e);
                    }
                });
        }

        /// <summary>
        /// Same guard and error mapping as SetTemperature, with one value in the array for each
        /// gradient position.
        /// </summary>
        public void SetGradientTemperature(float[] gradient, float rampSpeed)
        {
            StateTransition
                .Prerequisite.Any(TCModuleState.Activated)
                .Execute(() =>
                {
                    try
                    {
                        ThermoController.SetTargetGradientTemperature(gradient, rampSpeed);
                    }
                    catch (Exception e)
                    {
                        string message = $"Error occurred when Setting Temperature TCModule{ID}";
                        _logger.LogException(message, e);
                        throw new ServiceResponseException(message, ServiceResponseCode.CyclerStartError, e);
                    }
                });
        }

        /// <summary>
        /// Statistics are saved before the state guard, so they are written even when the guard
        /// rejects the call. Handlers are detached before the devices shut down.
        /// </summary>
        public void ShutDown()
        {
            _statisticsService.SaveStatistics();
            StateTransition.Prerequisite.Except(TCModuleState.Uninitialized)
                .Begin(TCModuleState.Busy)
                .End(TCModuleState.Uninitialized)
                .Execute(
                    () =>
                    {
                        try
                        {
                            UnsubscribeThermoEvent();
                            ClamperArm.Shutdown();
                            ThermoController.Shutdown();
                        }
                        catch (TeldedexDeviceUnableToSendException e)
                        {
                            _logger.LogException("TCModule.ShutDown: ", e);
                            return;
                        }
                    });
        }

        /// <summary>
        /// Needs Clamped. Completion arrives later through the controller's maintenance-completed
        /// event, which is forwarded as CyclerMaintenanceCompleted.
        /// </summary>
        public void StartCyclerMaintenance(CyclerMaintenanceType type)
        {
            StateTransition
                .Prerequisite.Any(TCModuleState.Clamped)
                .Execute(() =>
                {
                    try
                    {
                        ThermoController.StartMaintenanceProcess(type);
                    }
                    catch (Exception e)
                    {
                        string message = $"Error occurred when starting maintenance process of TCModule{ID}";
                        _logger.LogException(message, e);
                        throw new ServiceResponseException(message, ServiceResponseCode.CyclerDriverError, e);
                    }
                });
        }

        /// <summary>
        /// Runs the full unclamp sequence from Clamped to Unclamped. Its iterative waits depend on
        /// UnclampIteration.
        /// </summary>
        public void UnClamp()
        {
            StateTransition.Prerequisite.Any(_unclampPrerequisite).Begin(TCModuleState.Busy)
                .End(TCModuleState.Unclamped)
                .Execute(() =>
                {
                    try
                    {
                        RunSequence(TCSequence.UnClamp);
                    }
                    catch (Exception e)
                    {
                        string message = $"Error occurred while unclamping TCModule{ID} - sequence used {TCSequence.UnClamp}";
                        _logger.LogException(message, e);
                        throw new ServiceResponseException(message, ServiceResponseCode.PrimeClampError, e);
                    }
                });
        }

        /// <summary>
        /// Same guard and states as UnClamp, but runs the shorter sequence; failures use the same
        /// PrimeClampError code.
        /// </summary>
        public void ShortUnClamp()
        {
            StateTransition.Prerequisite.Any(_unclampPrerequisite).Begin(TCModuleState.Busy)
                .End(TCModuleState.Unclamped)
                .Execute(() =>
                {
                    try
                    {
                        RunSequence(TCSequence.ShortUnClamp);
                    }
                    catch (Exception e)
                    {
                        string message = $"Error occurred while unclamping TCModule{ID} - sequence used {TCSequence.ShortUnClamp}";
                        _logger.LogException(message, e);
                        throw new ServiceResponseException(message, ServiceResponseCode.PrimeClampError, e);
                    }
                });
        }

        // statistics services
        public void SaveStatistics()
        {
            _statisticsService.SaveStatistics();
        }

        public void UpdateCalibrationDate()
        {
            _statisticsService.UpdateCalibrationDate(true);
        }

        public void IncrementStickyPlateSituationsCount()
        {
            _statisticsService.IncrementStickyPlateSituationsCount();
        }

        /// <summary>
        /// Records the controller's duty minutes both as uptime and as total duty before counting
        /// one use; the property is read once for each call.
        /// </summary>
        public void IncrementModuleUsageCount()
        {
            _statisticsService.UpdateControllerUpTime(this.ThermoController.CyclerDutyMinutes);
            _statisticsService.UpdateTotalDutyMinutes(this.ThermoController.CyclerDutyMinutes);
            _statisticsService.IncrementModuleUsageCount(true);
        }

        #region Event handlers

        /// <summary>
        /// The five maintenance-related controller errors map to CyclerDriverError, and every other
        /// code maps to TCError. The module is faulted before listeners are told, so handlers
        /// already see the fault state.
        /// </summary>
        private void OnCyclerErrorOccurred(object sender, TCErrorCode e)
        {
            ServiceResponseCode errorCode;
            switch (e)
            {
                case TCErrorCode.MaintenanceProcessError:
                case TCErrorCode.MaintenanceProcessStillActive:
                case TCErrorCode.MaintenanceUnknownProcessError:
                case TCErrorCode.CyclerWrongStateForThisMaintenance:
                case TCErrorCode.CyclerFailedToCompleteMaintenanceProcess:
                    errorCode = ServiceResponseCode.CyclerDriverError;
                    break;
                default:
                    errorCode = ServiceResponseCode.TCError;
                    break;
            }

            SetFault(errorCode);
            ErrorOccurred?.Invoke(sender, errorCode);
        }

        private void OnCyclerMaintenanceCompleted(object sender, CyclerMaintenanceCompletedEventArgs e)
        {
            // Re-raised with this module as sender, while the temperature and ramping events keep
            // the controller as sender.
            CyclerMaintenanceCompleted?.Invoke(this, e);
        }

        /// <summary>
        /// Generic device errors always fault the module with TCError, whatever code the controller
        /// sends.
        /// </summary>
        private void OnErrorOccurred(object sender, TCErrorCode e)
        {
            SetFault(ServiceResponseCode.TCError);
            ErrorOccurred?.Invoke(sender, ServiceResponseCode.TCError);
        }

        private void OnTemperatureLogUpdate(object sender, TemperatureLoggingData e)
        {
            // Listeners are notified before the log line is written.
            UpdateTemperatureLogs?.Invoke(sender, e);

            _logger.LogInfo($"Module, {Name}, Overshooting invoked");
        }

        private void OnTemperatureReached(object sender, TCFinalTemperaturesDto e)
        {
            TemperatureReached?.Invoke(sender, e);
        }

        private void OnThermoControllerDeviceStarted(object sender, EventArgs e)
        {
            ThermoControllerReStarted?.Invoke(this, e);
        }

        private void OnThermoControllerRampingStarted(object sender, EventArgs e)
        {
            RampingStarted?.Invoke(sender, e);
        }

        /// <summary>
        /// Passes the sensor's own code straight to SetFault with no mapping.
        /// </summary>
        private void PlatePresenceSensorErrorOccurred(object sender, ServiceResponseCode e)
        {
            SetFault(e);
        }

        #endregion

        /// <summary>
        /// Attaches seven controller handlers. UnsubscribeThermoEvent must detach the same set, or
        /// Restart would leave duplicate handlers attached.
        /// </summary>
        private void SubscribeThermoEvent()
        {
            ThermoController.TemperatureLogUpdate += OnTemperatureLogUpdate;
            ThermoController.DeviceGenericErrorOccurred += OnErrorOccurred;
            ThermoController.RampingStarted += OnThermoControllerRampingStarted;
            ThermoController.TemperatureReached += OnTemperatureReached;
            ThermoController.DeviceStarted += OnThermoControllerDeviceStarted;
            ThermoController.CyclerErrorOccurred += OnCyclerErrorOccurred;
            ThermoController.CyclerMaintenanceCompleted += OnCyclerMaintenanceCompleted;
        }

        private void UnsubscribeThermoEvent()
        {
            ThermoController.TemperatureLogUpdate -= OnTemperatureLogUpdate;
            ThermoController.DeviceGenericErrorOccurred -= OnErrorOccurred;
            ThermoController.RampingStarted -= OnThermoControllerRampingStarted;
            ThermoController.TemperatureReached -= OnTemperatureReached;
            ThermoController.DeviceStarted -= OnThermoControllerDeviceStarted;
            ThermoController.CyclerErrorOccurred -= OnCyclerErrorOccurred;
            ThermoController.CyclerMaintenanceCompleted -= OnCyclerMaintenanceCompleted;
        }
    }
}
