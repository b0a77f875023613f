/*
 * Drives a primer roller station built from three motion arms (fill arm, pressure arm, roller arm)
 * and a plate-presence sensor. Most public operations go through StateTransition, which checks the
 * current module state against a prerequisite, names a state for the work (Begin) and one for when
 * it ends (End), and then runs a named sequence. RunSequence dispatches each step of that sequence
 * by its type onto an arm looked up by name in SupportSequenceArms. Execute walks the normal
 * cycle: PrepareToRoll (from ClampP2), then Fill, Roll and Home. Roll shares _pressInterrupted
 * with HandlePressInterrupted, and shares a reset event with Abort so that an abort first waits
 * for a running roll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.Configuration;
using Flash.Configuration.MechanicalTeaching;
using Flash.Configuration.Sequence;
using Flash.DataModel;
using Flash.DataModel.Contamination;
using Flash.DataModel.Diagnostics;
using Flash.DataModel.MechanicalTeaching;
using Flash.DataModel.Modules;
using Flash.Driver.PressureArm;
using Flash.Driver.Sensor;
using Flash.Driver.TwoStateArm;
using Flash.Driver.Utility;
using Flash.Features.Business.HardwareStatistics.Abstractions;
using Flash.Features.Business.Maintenance.ExchangeRoller.Abstractions;
using Flash.Features.Business.Maintenance.SelfTesting.Abstractions;
using Flash.Module.Common;

using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.CustomTimer;
using Talbetra.Flash.Driver.Diagnostics;
using Talbetra.Flash.Driver.Motor;
using Talbetra.Flash.Driver.Sensor;
using Talbetra.Flash.Driver.Utility;
using Talbetra.Flash.Common.Utility;


namespace Flash.Module.PrimerRoller
{
    public partial class PrimerRollerModule :
        ModuleWithSequence<PrimerRollerSequence, PrimerRollerModuleState>, IPrimerRollerModule,
        IExchangeRollerModule
    {
        #region Data Members

        /// <summary>
        /// Name-to-arm map used by RunSequence to resolve each step's ArmName. It starts empty and
        /// is filled on first access through SupportSequenceArms.
        /// </summary>
        private readonly IDictionary<string, ISupportSequenceArm> _supportSequenceArm;
        /// <summary>
        /// Receives usage counts, calibration dates, saved statistics and uptime ticks from the
        /// public statistics methods and from OnDutyTimerElapsed.
        /// </summary>
        private readonly IPrimerRollerStatisticsService _statisticsService;
        /// <summary>
        /// Runs only while the fill arm is being moved or homed. MoveFillArm and HomeFillArm start
        /// and stop it through StartDutyTimer and StopDutyTimer.
        /// </summary>
        private readonly HighResolutionTimer            _dutyTimer;
        /// <summary>
        /// Handed to StateTransition in Roll through WaitForExecutionFinish and waited on in Abort,
        /// so an abort can hold off until a running roll sequence finishes.
        /// </summary>
        private readonly ManualResetEventSlim           _sequenceManualResetEventSlim;
        /// <summary>
        /// Set by HandlePressInterrupted, cleared at the start of each Roll, and read in Roll's
        /// finally block to turn an interrupted press into a distinct error.
        /// </summary>
        private bool                                    _pressInterrupted;
        /// <summary>
        /// Supplies the position, velocity and acceleration for the pressure-arm unclamp move used
        /// in roller exchange.
        /// </summary>
        private readonly RollerExchangeSettings         _rollerExchangeSettings;
        /// <summary>
        /// Read for the roller arm's Axis1 home velocity, home acceleration and unit-per-step
        /// conversion when driving to the limit switch.
        /// </summary>
        private readonly PrimerRollerModuleSettings     _moduleSettings;

        /// <summary>
        /// States from which UnClamp and ServiceUnClamp may start; IsReadyToUnclamp checks against
        /// the same list.
        /// </summary>
        private readonly PrimerRollerModuleState[]      _unclampPrerequisite;
        /// <summary>
        /// States consulted by CanBeClamped; Clamp itself uses its own list of Uncamp and ClampP2.
        /// </summary>
        private readonly PrimerRollerModuleState[]      _clampPrerequisite;

        #endregion

        #region Properties

        /// <summary>
        /// aka Mandrel
        /// </summary>
        public Axis1DMultiTargetArm   FillArm     { get; }

        /// <summary>
        /// aka Press
        /// </summary>
        public Axis1DPressureArm      PressureArm { get; }


        /// <summary>
        /// aka Roller
        /// </summary>
        public Axis1DTwoStateArm      RollerArm   { get; }


        /// <summary>
        /// Source of the plate check used by both HasPlate overloads, by the plate-conditional
        /// sequence steps and by the sensor self-test.
        /// </summary>
        public DetectionSensor PlatePresenceSensor { get; }

        /// <summary>
        /// These three codes give the base module its module-specific error codes for a general
        /// failure and for plate-sensor mismatches.
        /// </summary>
        public override ServiceResponseCode GenericErrorCode
            => ServiceResponseCode.PrimerRollerModuleError;

        public override ServiceResponseCode StillDetectedError
            => ServiceResponseCode.PlateStillDetectedByPrimerRollerSensor;

        public override ServiceResponseCode NotDetectedError
            => ServiceResponseCode.PlateNotDetectedByPrimerRollerSensor;

        /// <summary>
        /// If the backing dictionary already holds entries, it is returned unchanged; otherwise the
        /// Set chain keys it with the three arms by their Name values. Sequence steps must use
        /// exactly these names, because a name that is not present makes the dictionary indexer in
        /// RunSequence throw.
        /// </summary>
        public IDictionary<string, ISupportSequenceArm> SupportSequenceArms => 
            _supportSequenceArm.Count != 0
                ? _supportSequenceArm
                : _supportSequenceArm
                    .Set(FillArm.Name, FillArm) // by argument name
                    .Set(RollerArm.Name, RollerArm) // by argument name
                    .Set(PressureArm.Name, PressureArm); // by argument name

        /// <summary>
        /// After a fault is cleared the module returns to Initialized, not UnInitialized, so
        /// Initialize cannot be rerun but Home-based operations can follow.
        /// </summary>
        protected override PrimerRollerModuleState StateAfterClearFault => PrimerRollerModuleState.Initialized;
        protected override PrimerRollerModuleState StateOnFault => PrimerRollerModuleState.FaultPrimerRoller;

        #endregion

        #region Method Implementations

        /// <summary>
        /// Clears the arms one after another: fill, pressure, then roller. If one throws, the arms
        /// after it are left uncleared and the exception reaches the caller.
        /// </summary>
        protected override void ClearDeviceFaults()
        {
            _logger.LogInfo($"Module, {Name}, Clearing {Name} devices.");

            FillArm.ClearFaults();

            _logger.LogInfo($"Module, {Name}, Faults cleared.");

            PressureArm.ClearFaults();

            _logger.LogInfo($"Module, {Name}, Faults cleared.");

            RollerArm.ClearFaults();

            _logger.LogInfo($"Module, {Name}, Faults cleared.");
        }

        /// <summary>
        /// Reports identity data for one motor or actuator per arm, in the order fill, roller,
        /// pressure, with each entry built through DeviceBasicInfo.Create using the module logger.
        /// </summary>
        protected override IEnumerable<DeviceBasicInfo> GetDeviceBasicInfo()
        {
            return new[]
                {
                    DeviceBasicInfo.Create(FillArm.Motor.Name,
                                           FillArm.Motor.GetVersion,
                                           FillArm.Motor.GetSerialNumber,
                                           FillArm.Motor.GetHardwareVersion,
                                           _logger),
                    DeviceBasicInfo.Create(RollerArm.Actuator.Name,
                                           RollerArm.Actuator.GetVersion,
                                           RollerArm.Actuator.GetSerialNumber,
                                           RollerArm.Actuator.GetHardwareVersion,
                                           _logger),
                    DeviceBasicInfo.Create(PressureArm.PressureMotor.Name,
                                           PressureArm.PressureMotor.GetVersion,
                                           PressureArm.PressureMotor.GetSerialNumber,
                                           PressureArm.PressureMotor.GetHardwareVersion,
                                           _logger)
                };
        }

        /// <summary>
        /// The fill arm's diagnostics are published under the Plunger property, alongside the
        /// sensor, roller and pressure arm data.
        /// </summary>
        protected override Talbetra.Flash.Driver.Diagnostics.DiagnosticInfo GetDiagnosticInfo()
        {
            return new PrimerRollerModuleDiagnosticInfo
            {
                Identifier        = Name,
                PlateDetectionSensor = PlatePresenceSensor.GetDiagnosticInfo(),
                Plunger           = FillArm.GetDiagnosticInfo(),
                Roller            = RollerArm.GetDiagnosticInfo(),
                PressureArm       = PressureArm.GetDiagnosticInfo()
            };
        }

        /// <summary>
        /// Flattens the MotorDiagnostics of the fill, pressure and roller arms, in that order, into
        /// one list. An arm with several motors contributes one entry for each of them.
        /// </summary>
        protected override IList<MotorDiagnosticInfo> GetMotorDiagnostics()
        {
            var diagnosticInfos = new[] { FillArm.GetDiagnosticInfo(), PressureArm.GetDiagnosticInfo(), RollerArm.GetDiagnosticInfo() };
            var motorDiagnostics = new List<MotorDiagnosticInfo>();

            foreach (var diagnosticInfo in diagnosticInfos)
            {
                motorDiagnostics.AddRange(diagnosticInfo.MotorDiagnostics);
            }

            return motorDiagnostics;
        }

        /// <summary>
        /// Walks the steps of moduleSequence in order. Motion steps are wrapped by their own
        /// Execute into Tasks, which are collected and waited on together only at the end, so how
        /// far they overlap depends on Execute. Stop and wait steps run directly on this thread
        /// when reached. overrides can replace press force and roller velocity; continueUntil ends
        /// the walk at a named step.
        /// </summary>
        protected override void RunSequence(ModuleSequence moduleSequence, CancellationToken cancellationToken, 
            SequenceOverrides overrides = null, string continueUntil = "")
        {
            var tasks = new List<Task>();
            foreach (var sequence in moduleSequence.Sequences)
            {
                // The step whose Name matches continueUntil is itself not run, and no step after
                // it is run; tasks already started are still waited on below.
                if (sequence.Name == continueUntil)
                {
                    _logger.LogInfo($"Module={Name} Stop sequence {moduleSequence.SequenceFileName} at {continueUntil}");
                    break;
                }
                AddInnerLog($"{moduleSequence.SequenceFileName} :: {sequence.GetType().Name} :: {sequence}");
                // Cancellation is checked only between steps, after the step has been logged, so a
                // step already handed to Execute is not withdrawn here.
                if (cancellationToken.IsCancellationRequested) break;
                LogSequence(sequence);
                switch (sequence)
                {
                    case SequenceMovePlateConditional plateConditional:
                        // The plate check happens when the loop reaches this step, not when the
                        // task runs. HasPlate goes through StateTransition and needs any state
                        // except UnInitialized.
                        var position = this.HasPlate() ?
                            plateConditional.PositionWithPlate :
                            plateConditional.PositionWithoutPlate;
                        var armName = plateConditional.ArmName;
                        var selectedArm = SupportSequenceArms[armName];
                        var selectedAxis = selectedArm.GetAxisByMotorName(plateConditional.MotorName);

                        var plateConditionalTask = plateConditional.Execute(() =>
                            selectedArm.MoveAbsolute(selectedAxis, position, plateConditional.Velocity, plateConditional.Acceleration, 
                                waitToFinish: true));
                        tasks.Add(plateConditionalTask);
                        break;

                    case SequenceStartPress sequenceStartPress:
                        var sequenceStartPressTask = sequenceStartPress.Execute(() =>
                        {
                            // A non-zero override force wins. A null overrides object, or one
                            // whose Force is 0, falls back to the force in the sequence step; for
                            // example overrides.Force = 0 with step Force = 40 presses with 40.
                            if (overrides is { Force: not 0 })
                            {
                                _logger.LogDebug($"Force={overrides.Force} taken from labware file for further validation");
                                PressureArm.Press(overrides.Force);
                            }
                            else
                            {
                                _logger.LogDebug($"Force={sequenceStartPress.Force} taken from sequence file for further validation");
                                PressureArm.Press(sequenceStartPress.Force);
                            }
                        });
                        tasks.Add(sequenceStartPressTask);
                        break;

                    // Stopping the press is done synchronously, so it takes effect when the loop
                    // reaches this step, even while earlier press tasks may still be pending.
                    case SequenceStopPress _:
                        PressureArm.StopPress();
                        break;

                    // Waits are handled inline with the cancellation token, delaying the dispatch
                    // of the steps that follow.
                    case SequenceWait sequenceWait:
                        HandleWaitSequence(sequenceWait, cancellationToken);
                        break;

                    // Homing resolves its arm and axis by name from the step, then homes that one
                    // axis and waits for it inside the task.
                    case SequenceMotorHome sequenceMotorHome:
                        
                        var sequenceHomeArmName = sequenceMotorHome.ArmName;
                        var sequenceHomeSelectedArm = SupportSequenceArms[sequenceHomeArmName];
                        var sequenceHomeSelectedAxis = sequenceHomeSelectedArm.GetAxisByMotorName(sequenceMotorHome.MotorName);

                        var sequenceHomeTask = sequenceMotorHome.Execute(() => 
                            sequenceHomeSelectedArm.Home(sequenceHomeSelectedAxis, waitToFinish: true));
                        tasks.Add(sequenceHomeTask);
                        break;

                    case SequenceMotorMove sequenceMotorMove:
                        var sequenceMoveArmName = sequenceMotorMove.ArmName;
                        var sequenceMoveSelectedArm = SupportSequenceArms[sequenceMoveArmName];
                        var sequenceMoveSelectedAxis = sequenceMoveSelectedArm.GetAxisByMotorName(sequenceMotorMove.MotorName);

                        var sequenceMoveTask = sequenceMotorMove.Execute(() => 
                            sequenceMoveSelectedArm.MoveAbsolute(sequenceMoveSelectedAxis, 
                                                                 sequenceMotorMove.Position, 
                                                                 sequenceMotorMove.Velocity, 
                                                                 sequenceMotorMove.Acceleration, 
                                                                 waitToFinish: true));
                        tasks.Add(sequenceMoveTask);
                        break;

                    // This step always drives the pressure arm, whatever arm the step names, and
                    // passes its Distance through unchanged as an unconditional move.
                    case SequenceMotorUnconditionalMove sequenceMotorUnconditionalMove:
                        var sequenceMotorUnconditionalMoveSelectedAxis = PressureArm.GetAxisByMotorName(sequenceMotorUnconditionalMove.MotorName);

                        var sequenceMotorUnconditionalMoveTask = sequenceMotorUnconditionalMove.Execute(() => 
                            PressureArm.MoveUnconditionally(sequenceMotorUnconditionalMoveSelectedAxis, 
                                                            sequenceMotorUnconditionalMove.Distance, 
                                                            sequenceMotorUnconditionalMove.Velocity, 
                                                            sequenceMotorUnconditionalMove.Acceleration, 
                                                            waitToFinish: true));
                        tasks.Add(sequenceMotorUnconditionalMoveTask);
                        break;

                    case SequenceTwoStateMove sequenceTwoStateMove:
                        var sequenceTwoStateMoveTask = sequenceTwoStateMove.Execute(() =>
                        {
                            // The choice is made inside the task, when it runs. Priority: a
                            // non-zero override velocity first (acceleration NaN, meaning the
                            // configured default), then the sequence's own values, then the motor
                            // defaults.
                            var hasSpeedOverride = overrides is { Velocity: not 0 };

                            // Both values must be non-zero. For example, a step with Velocity 20
                            // and Acceleration 0 falls through to the default branch, so its
                            // velocity is ignored.
                            var hasSequenceVelocityAndAcceleration =
                                !sequenceTwoStateMove.Velocity.Equals(0) &&
                                !sequenceTwoStateMove.Acceleration.Equals(0);

                            if (hasSpeedOverride)
                            {
                                _logger.LogDebug(
                                    $"Velocity={overrides.Velocity} taken from labware file for further validation");

                                ExecuteSequenceTwoStateMove(RollerArm, sequenceTwoStateMove.Position,
                                    velocity: overrides.Velocity, acceleration: double.NaN);
                            }
                            else if (hasSequenceVelocityAndAcceleration)
                            {
                                _logger.LogDebug(
                                    $"Velocity={sequenceTwoStateMove.Velocity} taken from sequence file for further validation");

                                ExecuteSequenceTwoStateMove(RollerArm, sequenceTwoStateMove.Position,
                                    velocity: sequenceTwoStateMove.Velocity, acceleration: sequenceTwoStateMove.Acceleration);
                            }
                            else
                            {
                                _logger.LogDebug("Default velocity taken");

                                /* use default velocity and acceleration set in motor config file */
                                ExecuteSequenceTwoStateMove(RollerArm, sequenceTwoStateMove.Position);
                            }
                        });
                        tasks.Add(sequenceTwoStateMoveTask);
                        break;

                    case SequenceMovePlateUnConditional sequenceMovePlateUnConditional:
                        // As with the conditional move, the plate check and the pressure motor's
                        // current position are both read when the loop reaches this step, before
                        // the task starts.
                        var travelDistance = this.HasPlate() ? sequenceMovePlateUnConditional.PositionWithPlate :
                            sequenceMovePlateUnConditional.PositionWithoutPlate;
                        var sequenceMovePlateUnConditionalMoveSelectedAxis =
                            PressureArm.GetAxisByMotorName(sequenceMovePlateUnConditional.MotorName);

                        /* absolute position is used for this SequenceMovePlateUnConditional
                         * in firmware, its always relative move
                         * in module, we can configure an absolute move to the positions we want
                         * travelDistance = new position - current position */
                        travelDistance = travelDistance - PressureArm.PressureMotors[sequenceMovePlateUnConditionalMoveSelectedAxis].Position;

                        var sequenceMovePlateUnConditionalMoveTask = sequenceMovePlateUnConditional.Execute(() => 
                            PressureArm.MoveUnconditionally(sequenceMovePlateUnConditionalMoveSelectedAxis, 
                                                            travelDistance,
                                                            sequenceMovePlateUnConditional.Velocity,
                                                            sequenceMovePlateUnConditional.Acceleration, 
                                                            waitToFinish: true));
                        tasks.Add(sequenceMovePlateUnConditionalMoveTask);
                        break;

                    // Stops one axis of the named arm immediately; like stop-press, it is not
                    // wrapped in a task.
                    case SequenceMotorStop sequenceMotorStop:
                        var sequenceStopSelectedArm = SupportSequenceArms[sequenceMotorStop.ArmName];
                        var sequenceStopSelectedAxis = sequenceStopSelectedArm.GetAxisByMotorName(sequenceMotorStop.MotorName);

                        sequenceStopSelectedArm.Stop(sequenceStopSelectedAxis);
                        break;
                }
            }
            // Blocks until every collected task completes. If any task faulted, WaitAll throws an
            // AggregateException, which the callers' catch blocks wrap in their own
            // ServiceResponseException.
            Task.WaitAll(tasks.ToArray());
        }

        /// <summary>
        /// Homes the module, then, whether or not homing succeeded, reports five home-related
        /// values for each motor of the fill, pressure and roller arms. If Home threw, that
        /// exception still propagates after the reports.
        /// </summary>
        protected override void SelfTestExtended(IProgress<InstrumentTestReport> progressReport, CancellationToken cancellationToken)
        {
            try
            {
                // Execute HOME sequence
                Home();
            }
            finally
            {
                var diagnosticInfos = new[] { this.FillArm.GetDiagnosticInfo(), this.PressureArm.GetDiagnosticInfo(), this.RollerArm.GetDiagnosticInfo() };

                // After initialize and/or Home, always report motor status updates.
                foreach (var diagnosticInfo in diagnosticInfos)
                {
                    foreach (var motorDiagnosticInfo in diagnosticInfo.MotorDiagnostics)
                    {
                        string[] motorDiagnostics = 
                        {
                            $"{motorDiagnosticInfo.Identifier}: homeStatus={motorDiagnosticInfo.HomeStatus}",
                            $"{motorDiagnosticInfo.Identifier}: homeFlag={motorDiagnosticInfo.HomeFlagPosition}",
                            $"{motorDiagnosticInfo.Identifier}: homePos={motorDiagnosticInfo.HomePosition}",
                            $"{motorDiagnosticInfo.Identifier}: posAfterHome={motorDiagnosticInfo.PositionAfterHome}",
                            $"{motorDiagnosticInfo.Identifier}: encoderPos={motorDiagnosticInfo.EncoderPositionAfterHome}"
                        };

                        foreach (var motorDiagnostic in motorDiagnostics)
                        {
                            // Every line is reported as Success; the values themselves carry the
                            // outcome, such as the home status.
                            progressReport.Report(InstrumentTestReport.Success(motorDiagnostic));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports the sensor's current reading as a Success entry whether or not a plate is
        /// detected; no expected value is checked.
        /// </summary>
        protected override void SelfTestPlateSensorCheck(IProgress<InstrumentTestReport> progressReport, CancellationToken cancellationToken)
        {
            var plateSensorDiagnosticInfo = PlatePresenceSensor.GetDiagnosticInfo();
            progressReport.Report(InstrumentTestReport.Success($"{plateSensorDiagnosticInfo.Identifier}: detects plate {plateSensorDiagnosticInfo.PlateDetected}"));
        }

        /// <summary>
        /// The IsRunning guard lets these calls be made even when the timer is already in the
        /// matching state, so one start or stop cannot be issued twice in a row.
        /// </summary>
        protected override void StartDutyTimer()
        {
            if (!_dutyTimer.IsRunning)
            {
                _dutyTimer.Start();
            }
        }

        protected override void StopDutyTimer()
        {
            if (_dutyTimer.IsRunning)
            {
                // elapsedLastCycle is set to true on stop, as the timer's Stop signature names it.
                _dutyTimer.Stop(elapsedLastCycle: true);
            }
        }

        /// <summary>
        /// Cancels any running sequence and waits up to 15 seconds for Roll to finish. It then runs
        /// the Abort and Home sequences from any state except UnInitialized, ending in Maintenance.
        /// </summary>
        public void Abort()
        {
            _logger.LogDebug($"Module, {Name}, ");

            // Cancelling first lets a running RunSequence leave its step loop at the next check,
            // so the wait below has a chance to finish early.
            CancelSequence(); // Stop Sequence

            // wait if current sequence is still executing
            _sequenceManualResetEventSlim.Wait(TimeSpan.FromSeconds(15));

            // The result of the 15-second wait is not checked, so after a timeout the abort and
            // home sequences start anyway.
            StateTransition
                .Prerequisite
                .Except(PrimerRollerModuleState.UnInitialized)
                .Begin(PrimerRollerModuleState.Busy)
                .End(PrimerRollerModuleState.Maintenance)
                .Execute(() =>
                {
                    RunSequence(PrimerRollerSequence.Abort);
                    RunSequence(PrimerRollerSequence.Home);
                });
        }

        /// <summary>
        /// Allowed from Uncamp or ClampP2 and always ends in ClampP2. A sequence failure is
        /// rethrown with the PrimerRollerModuleClampFailure code and the original exception as its
        /// cause.
        /// </summary>
        public void Clamp()
        {
            _logger.LogDebug($"Module, {Name}, ");
            StateTransition
                .Prerequisite
                .Any(PrimerRollerModuleState.Uncamp, PrimerRollerModuleState.ClampP2)
                .Begin(PrimerRollerModuleState.Busy)
                .End(PrimerRollerModuleState.ClampP2)
                .Execute(() =>
                {
                    try
                    {
                        RunSequence(PrimerRollerSequence.Clamp);
                    }
                    catch (Exception ex)
                    {
                        throw new ServiceResponseException(
                            "Error occurred when clamping PrimerRoller module",
                            ServiceResponseCode.PrimerRollerModuleClampFailure,
                            ex);
                    }
                });
        }

        /// <summary>
        /// Unclamp pressure arm to fully open position.
        /// </summary>
        public void UnclampPressureArm()
        {
            // Allowed from Maintenance or ClampP2. It moves only the pressure arm, with no
            // sequence, and ends in Uncamp.
            _logger.LogInfo($"Module, {Name}, UnclampPressureArm");
            StateTransition
                .Prerequisite
                .Any(PrimerRollerModuleState.Maintenance, PrimerRollerModuleState.ClampP2)
                .Begin(PrimerRollerModuleState.Busy)
                .End(PrimerRollerModuleState.Uncamp)
                .Execute(UnclampPressureArmAction);
        }

        /// <summary>
        /// Allowed from Maintenance or ClampP2 and ends in Maintenance, so a module in ClampP2
        /// leaves the clamped state after this move.
        /// </summary>
        public void MoveRollerArmToUpperLimit()
        {
            _logger.LogInfo($"Module, {Name}, MoveRollerArmToUpperLimit");
            StateTransition
                .Prerequisite
                .Any(PrimerRollerModuleState.Maintenance, PrimerRollerModuleState.ClampP2)
                .Begin(PrimerRollerModuleState.Busy)
                .End(PrimerRollerModuleState.Maintenance)
                .Execute(MoveRollerArmToUpperLimitAction);
        }

        /// <summary>
        /// Runs a full cycle in order. Because PrepareToRoll needs ClampP2 and Roll needs
        /// PrepareRoll, the module must be in ClampP2 when this is called. Roll gets no overrides,
        /// and an exception in any step skips all later steps, including Home.
        /// </summary>
        public void Execute(params FlashMotorTarget[] targets)
        {
            _logger.LogDebug($"Module, {Name}, ");
            // Prepare to roll
            PrepareToRoll();
            Fill(targets);
            Roll();
            Home();
        }

        /// <summary>
        /// Moves the fill arm through the given targets without any state-transition check. On a
        /// Busy arm error it tries to clear and re-home the fill arm. Any failure is rethrown with
        /// PrimerRollerFillFailed.
        /// </summary>
        public void Fill(params FlashMotorTarget[] targets)
        {
            _logger.LogInfo($"Module, {Name}, Filling, " + string.Join(";", targets.Select(t => t.ToString())));
            try
            {
                MoveFillArm(targets);
            }
            catch (Exception ex)
            {
               // Outcomes: a Busy error followed by a successful recovery throws without setting a
               // fault; a Busy error whose recovery throws, or any other error, sets the
               // PrimerRollerFillFailed fault and then throws.
               var recoveredFromFault = false;

                // Emergency Stop can result in FillArm still moving or busy while the rest of
                // the system is released to reset.  In that case, the Fill will reset and invoke
                // ClearMotorFault, which will re-home and recover the FillArm
                if (ex is ArmException { ErrCode: MotorErrorCode.Busy })
                {
                    _logger.LogInfo(
                        $"Module, {Name}, {FillArm.Name} : {((ArmException)ex).ErrCode}. Try to recover module.");
                    recoveredFromFault = AttemptFillRecovery();
                }

                var responseCode = ServiceResponseCode.PrimerRollerFillFailed;
                if (!recoveredFromFault)
                {
                    // Failed to recover from what we think is a recoverable error.  The
                    // error code will now be permanently reported to PersonalityProcessManager
                    // until ClearFaults() is successful, at which point the module will
                    // recover and report no errors at the next
                    //     AutomationService.HandleGetModuleStateRequest()
                    SetFault(responseCode);
                }
                
                throw new ServiceResponseException("Error occurred when executing fill PrimerRoller module", responseCode, ex);
            }
        }

        /// <summary>
        /// Performs the same duty-timed move as Fill, but without the recovery attempt, without
        /// setting a fault and without wrapping the exception.
        /// </summary>
        public void FillCalibration(params FlashMotorTarget[] targets)
        {
            _logger.LogDebug($"Module, {Name}, ");
            MoveFillArm(targets);
        }

        /// <summary>
        /// The raw position is logged, and the value returned is rounded to three decimals with the
        /// default Math.Round, so 12.34567 becomes 12.346.
        /// </summary>
        public double GetCurrentFillArmPosition()
        {
            _logger.LogDebug($"Module, {Name} REQ ");

            var value = FillArm.Motor.Position;

            _logger.LogDebug($"Module, {Name} RES value={value}");

            return Math.Round(value, 3);
        }

        /// <summary>
        /// Returns PositionN unrounded, unlike GetCurrentFillArmPosition.
        /// </summary>
        public double GetCurrentFillArmPositionN()
        {
            _logger.LogDebug($"Module, {Name} REQ ");

            var value = FillArm.Motor.PositionN;

            _logger.LogDebug($"Module, {Name} RES value={value}");

            return value;
        }

        /// <summary>
        /// Reads TravelCurrent from a fresh copy of the motor setting; SetFillArmTravelCurrent
        /// writes the same field.
        /// </summary>
        public float GetCurrentFillArmTravelCurrent()
        {
            _logger.LogDebug($"Module, {Name} REQ ");

            var value = FillArm.Motor.GetSetting().Firmware.TravelCurrent;

            _logger.LogDebug($"Module, {Name} RES value={value}");

            return value;
        }

        /// <summary>
        /// Delegates the conversion to the fill motor, using the motor's own configuration.
        /// </summary>
        public double GetFillArmNativeDistance(double distance)
        {
            _logger.LogDebug($"Module, {Name} REQ ");

            var value = FillArm.Motor.GetNativeDistance(distance);

            _logger.LogDebug($"Module, {Name} RES value={value}");

            return value;
        }

        /// <summary>
        /// Gated by state: it needs any state except UnInitialized. Sensor exceptions pass through
        /// to the caller.
        /// </summary>
        public bool HasPlate()
        {
            _logger.LogDebug($"Module, {Name} REQ ");

            var value = StateTransition
                .Prerequisite
                .Except(PrimerRollerModuleState.UnInitialized)
                .Execute(() =>
                {
                    return PlatePresenceSensor.IsDetected();
                });

            _logger.LogDebug($"Module, {Name} RES value={value}");

            return value;
        }

        /// <summary>
        /// Not state-gated. A ServiceResponseException from the sensor becomes a null result with
        /// that exception's code in resultCode; any other exception type still propagates.
        /// </summary>
        public bool? HasPlate(out ServiceResponseCode resultCode)
        {
            _logger.LogDebug($"Module, {Name} REQ ");

            resultCode = ServiceResponseCode.Ok;
            bool? value = null;

            try
            {
                value = PlatePresenceSensor.IsDetected();
            }
            catch (ServiceResponseException e)
            {
                resultCode = e.ResponseCode;
                _logger.LogException("Error occurred while getting plate sensor value", e);
            }


            _logger.LogDebug($"Module, {Name} RES value={value}, code={resultCode}");

            return value;
        }

        /// <summary>
        /// Allowed only from UnInitialized, with Initialized as the Begin state and no End state.
        /// It initializes fill, roller and pressure arms in that order.
        /// </summary>
        public void Initialize()
        {
            _logger.LogDebug($"Module, {Name}, ");

            StateTransition
                .Prerequisite
                .Any(PrimerRollerModuleState.UnInitialized)
                .Begin(PrimerRollerModuleState.Initialized)
                .Execute(() =>
                {
                    try
                    {
                        this.FillArm.Initialize();
                        this.RollerArm.Initialize();
                        this.PressureArm.Initialize();
                        // The press-interruption handler is subscribed only after all three arms
                        // initialize, so a failed initialization leaves it unsubscribed.
                        this.PressureArm.PressInterrupted += HandlePressInterrupted;
                    }
                    catch (Exception e)
                    {
                        const string msg = "Error occurred when initializing primer roller module";
                        _logger.LogException(msg, e);
                        throw new ServiceResponseException(msg, ServiceResponseCode.PrimerRollerModuleInitializationFailure, e);
                    }
                });
        }

        /// <summary>
        /// Compares CurrentState with the prerequisite list without starting a transition, so the
        /// answer reflects only the moment of the call.
        /// </summary>
        public bool IsReadyToUnclamp()
        {
            return _unclampPrerequisite.Any(s => s == CurrentState);
        }

        public bool CanBeClamped()
        {
            return _clampPrerequisite.Any(c => c == CurrentState);
        }

        /// <summary>
        /// Allowed only from ClampP2 and ends in PrepareRoll, the state Roll requires.
        /// </summary>
        public void PrepareToRoll()
        {
            _logger.LogDebug($"Module, {Name}, ");

            StateTransition
                .Prerequisite
                .Any(PrimerRollerModuleState.ClampP2)
                .Begin(PrimerRollerModuleState.Busy)
                .End(PrimerRollerModuleState.PrepareRoll)
                .Execute(() =>
                {
                    try
                    {
                        RunSequence(PrimerRollerSequence.PrepareToRoll);
                    }
                    catch (Exception ex)
                    {
                        throw new ServiceResponseException(
                            "Error occurred when preparing to roll PrimerRoller module",
                            ServiceResponseCode.PrimerRollerModuleStartRollUpFailure, ex);
                    }
                });
        }

        /// <summary>
        /// Allowed only from PrepareRoll. It runs the Roll sequence with optional force and
        /// velocity overrides, ending in PostRoll. A press interruption during the roll is reported
        /// as a separate error.
        /// </summary>
        public void Roll(SequenceOverrides overrides = null)
        {
            _logger.LogInfo($"Module, {Name}, Roll: {overrides}");

            /* reset before sequence execution, to not have any residue
             * ensure, even if press interrupted that any FINAL action is exectued, like homing or fill arm release */
            _pressInterrupted = false; 

            StateTransition
                .Prerequisite
                .Any(PrimerRollerModuleState.PrepareRoll)
                .Begin(PrimerRollerModuleState.Rolling)
                .End(PrimerRollerModuleState.PostRoll)
                .WaitForExecutionFinish(_sequenceManualResetEventSlim)
                .Execute(() =>
                {
                    try
                    {
                        RunSequence(PrimerRollerSequence.Roll, overrides);
                    }
                    catch (Exception ex)
                    {
                        throw new ServiceResponseException(
                            "Error occurred during rolling on PrimerRoller module",
                            ServiceResponseCode.PrimerRollerModuleStartRollUpFailure,
                            ex);
                    }
                    finally
                    {
                        /* there is, however, potential issue of leftover fluid or bubble if:
                         * 
                         * 1. press interrupted right after speed move MPK_SpeedMove(rollerSpeed, -initialOffset)
                         *  the sealing plate is stopped at some point, still above the plate, not sealing it yet
                         *  so fluid or bubble will not leftover in the plate
                         *  
                         * 2. press successfully finish towards the end of sequence, however, the final action MPK_SpeedMove(rollerSpeed, sealPosition)
                         *  to home position is interrupted */
                        if (_pressInterrupted)
                        {
                            // Throwing from finally replaces any exception already in flight. For
                            // example, if the sequence failed and the press was also interrupted,
                            // the caller sees only PrimerRollerPressInterrupted.
                            throw new ServiceResponseException(
                                "An error interrupted press motor during rolling, pressure may not be maintained",
                                ServiceResponseCode.PrimerRollerPressInterrupted);
                        }
                    }
                });
        }

        /// <summary>
        /// Allowed only from Uncamp and returns to Uncamp. It writes HomeOffset into a copy of the
        /// motor setting, reconfigures the motor and re-homes the fill arm so the new offset
        /// applies.
        /// </summary>
        public void SetFillArmHomeOffset(short homeOffset)
        {
            _logger.LogInfo($"Module, {Name}, homeOffset={homeOffset}");

            StateTransition
                .Prerequisite
                .Any(PrimerRollerModuleState.Uncamp)
                .Begin(PrimerRollerModuleState.Busy)
                .End(PrimerRollerModuleState.Uncamp)
                .Execute(() =>
                {
                    var motorSetting = FillArm.Motor.GetSetting();
                    motorSetting.Firmware.HomeOffset = homeOffset;
                    this.FillArm.Motor.Reconfigure(motorSetting);
                    // HomeFillArm issues the home with waitToFinish false, so this transition can
                    // end while the fill arm is still homing.
                    HomeFillArm();
                });
        }

        /// <summary>
        /// Same pattern as SetFillArmHomeOffset, but for travel current, and it is allowed only
        /// from ClampP2 and returns to ClampP2.
        /// </summary>
        public void SetFillArmTravelCurrent(float travelCurrent)
        {
            _logger.LogInfo($"Module, {Name}, travelCurrent={travelCurrent}");

            StateTransition
                .Prerequisite
                .Any(PrimerRollerModuleState.ClampP2)
                .Begin(PrimerRollerModuleState.Busy)
                .End(PrimerRollerModuleState.ClampP2)
                .Execute(() =>
                {
                    var motorSetting = FillArm.Motor.GetSetting();
                    motorSetting.Firmware.TravelCurrent = travelCurrent;
                    this.FillArm.Motor.Reconfigure(motorSetting);
                    HomeFillArm();
                });
        }

        /// <summary>
        /// UnClamp and ServiceUnClamp share prerequisites, end state and error code; they differ
        /// only in which sequence they run.
        /// </summary>
        public void UnClamp()
        {
            _logger.LogDebug($"Module, {Name}, ");

            StateTransition
                .Prerequisite
                .Any(_unclampPrerequisite)
                .Begin(PrimerRollerModuleState.Busy)
                .End(PrimerRollerModuleState.Uncamp)
                .Execute(() =>
                {
                    try
                    {
                        RunSequence(PrimerRollerSequence.UnClamp);
                    }
                    catch (Exception ex)
                    {
                        throw new ServiceResponseException(
                            "Error occurred when unclamping PrimerRoller module",
                            ServiceResponseCode.PrimerRollerModuleClampFailure,
                            ex);
                    }
                });
        }

        public void ServiceUnClamp()
        {
            _logger.LogDebug($"Module, {Name}, ");

            StateTransition
                .Prerequisite
                .Any(_unclampPrerequisite)
                .Begin(PrimerRollerModuleState.Busy)
                .End(PrimerRollerModuleState.Uncamp)
                .Execute(() =>
                {
                    try
                    {
                        RunSequence(PrimerRollerSequence.ServiceUnClamp);
                    }
                    catch (Exception ex)
                    {
                        throw new ServiceResponseException(
                            "Error occurred when unclamping PrimerRoller module",
                            ServiceResponseCode.PrimerRollerModuleClampFailure,
                            ex);
                    }
                });
           
        }

        /// <summary>
        /// Clamps and then homes. Any exception, from either step, is logged and not rethrown; if
        /// Clamp fails, Home is skipped.
        /// </summary>
        public void MovePrimerRollerToSafePosition()
        {
            try
            {
                _logger.LogInfo($"Clamping {Name}.");
                Clamp();

                _logger.LogInfo($"Homing {Name}.");
                Home();
            }
            catch(Exception ex)
            {
                _logger.LogException(ex.Message, ex);
            }
        }

        public void IncrementModuleUsageCount()
        {
            _statisticsService.IncrementModuleUsageCount(true);
        }

        public void SaveStatistics()
        {
            _statisticsService.SaveStatistics();
        }

        public void UpdateCalibrationDate()
        {
            _statisticsService.UpdateCalibrationDate(true);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Each elapsed event adds one unit to the module's uptime statistic.
        /// </summary>
        private void OnDutyTimerElapsed(object sender, HighResolutionTimerElapsedEventArgs e)
        {
            _statisticsService.UpdateUpTime(1);
        }

        /// <summary>
        /// Attempt to recover from an error occurred when filling.
        /// </summary>
        /// <returns>Indication whether the recover is successful.</returns>
        private bool AttemptFillRecovery()
        {
            try
            {
                this.FillArm.ClearFaults();
                this.HomeFillArm();
                return true;
            }
            catch (Exception e)
            {
                _logger.LogException("Failed attempt at recovering module", e);
                return false;
            }
        }

        /// <summary>
        /// Execute the sequence style two state move.
        /// </summary>
        /// <param name="twoStateArm">The two State Arm.</param>
        /// <param name="position">The two state position.</param>
        /// <param name="velocity">The velocity to move to. if the velocity is NaN, the the default velocity will be used.</param>
        /// <param name="acceleration">The acceleration to move to. if the acceleration is NaN, the the default acceleration will be used.</param>
        private void ExecuteSequenceTwoStateMove(Axis1DTwoStateArm twoStateArm,
                                                 TwoStatePosition position,
                                                 double velocity,
                                                 double acceleration)
        {
            switch (position)
            {
                // Retracted and Safe both map to deactivation; only Sealed activates the arm.
                case TwoStatePosition.Retracted:
                case TwoStatePosition.Safe:
                    twoStateArm.Deactivate(velocity, acceleration);
                    break;

                case TwoStatePosition.Sealed:
                    twoStateArm.Activate(velocity, acceleration);
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(position), position, null);
            }
            // Blocks until the arm's pending move completes, so the sequence task that called this
            // does not finish early.
            twoStateArm.WaitAll();
        }

        /// <summary>
        /// Execute the sequence style two state move.
        /// </summary>
        /// <param name="twoStateArm">The two State Arm.</param>
        /// <param name="position">The two state position.</param>
        private void ExecuteSequenceTwoStateMove(Axis1DTwoStateArm twoStateArm, TwoStatePosition position)
        {
            switch (position)
            {
                case TwoStatePosition.Retracted:
                case TwoStatePosition.Safe:
                    twoStateArm.Deactivate();
                    break;

                case TwoStatePosition.Sealed:
                    twoStateArm.Activate();
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(position), position, null);
            }
            twoStateArm.WaitAll();
        }

        /// <summary>
        /// Action that should be performed when press is interrupted.
        /// </summary>
        private void HandlePressInterrupted(MotorErrorCode error)
        {
            _pressInterrupted = true;                   // Mark that a press interruption has occurred

            CancelSequence();                           // Cancel the current roll sequence

            PressureArm.StopPress();      // Prevent any further MPK press messages, otherwise more PressInterrupted events
                                                        // will be triggered.  There is one defiinite outstanding press message
                                                        // that will cause a second PressInterrupted event to fire here

            RollerArm.Stop();                 // Stop any subsequent commands.  There is the definite possibility of MpkSpeedMove(rollerSpeed, initialOffset) a move to the seal position,
                                                        // next, that will be issued by the roll sequence, which needs to be stopped

            HomeFillArm();

            WaitSequence();                             // Wait for the sequence to finish executing and the roll sequence AND the cancel fill sequence
                                                        // to enqueque a second time
        }

        /// <summary>
        /// The duty timer runs only for the duration of the waypoint move and is stopped even when
        /// the move throws.
        /// </summary>
        private void MoveFillArm(params FlashMotorTarget[] targets)
        {
            try
            {
                StartDutyTimer();
                this.FillArm.MoveWayPoints(targets);
            }
            finally
            {
                StopDutyTimer();
            }
        }

        /// <summary>
        /// Home is issued without waiting, so the duty timer is stopped right after the command is
        /// sent, not when homing ends.
        /// </summary>
        private void HomeFillArm()
        {
            try
            {
                StartDutyTimer();
                this.FillArm.Home(waitToFinish: false);
            }
            finally
            {
                StopDutyTimer();
            }

        }

        /// <summary>
        /// Turns a sensor error code directly into a module fault with that same code.
        /// </summary>
        private void PlatePresenceSensorErrorOccurred(object sender, ServiceResponseCode e)
        {
            SetFault(e);
        }

        /// <summary>
        /// Unclamp pressure arm to fully open position.
        /// </summary>
        private void UnclampPressureArmAction()
        {
            try
            {
                _logger.LogInfo($"[ExchangeRoller] Move PrimerRoller pressure arm to fully open position.");

                this.PressureArm
                    .MoveAbsolute(ArmAxes.Axis2,
                        _rollerExchangeSettings.PressureArmUnclamp.Position,
                        _rollerExchangeSettings.PressureArmUnclamp.Velocity,
                        _rollerExchangeSettings.PressureArmUnclamp.Acceleration,
                        true);
            }
            catch (Exception e)
            {
                _logger.LogException(
                    $"[ExchangeRoller] During unclamp primer pressure arm with position={_rollerExchangeSettings.PressureArmUnclamp.Position}, " +
                    $"velocity={_rollerExchangeSettings.PressureArmUnclamp.Velocity}, " +
                    $"acc={_rollerExchangeSettings.PressureArmUnclamp.Acceleration} " +
                    $"for roller exchange, exception occur.",
                    e);
                throw;
            }
        }

        /// <summary>
        /// Make primer roller arm move to it limit switch with inverted.
        /// </summary>
        private void MoveRollerArmToUpperLimitAction()
        {
            var velocity = _moduleSettings.RollerSetting.AxisSetting[ArmAxes.Axis1].Movement.HomeVelocity;
            var acc      = _moduleSettings.RollerSetting.AxisSetting[ArmAxes.Axis1].Movement.HomeAcceleration;
            var unitPerStep = _moduleSettings.RollerSetting.AxisSetting[ArmAxes.Axis1].PositionMapper.UnitPerStep;

            var vInSteps = velocity / unitPerStep;
            var accInSteps = acc / unitPerStep;

            try
            {
                _logger.LogInfo($"[ExchangeRoller] Move PrimerRoller roller arm with direction=inverted, velocity={vInSteps}, acceleration={accInSteps} to limit switch position.");

                // The false argument is the direction flag, which the log message above reports as
                // inverted; the final true waits for the move to finish.
                this.RollerArm.MoveToLimitSwitch(ArmAxes.Axis1, false, vInSteps, accInSteps, true);
            }
            catch (Exception e)
            {
                _logger.LogException(
                    $"[ExchangeRoller] During move PrimerRoller roller arm with direction=inverted, velocity={vInSteps}, acceleration={accInSteps} to limit switch position for roller exchange, exception occur.",
                    e);
                throw;
            }
        }

        #endregion
    }
}
