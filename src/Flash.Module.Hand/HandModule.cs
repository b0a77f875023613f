/*
 * Controls a plate-handling hand made of a three-axis arm, a two-state gripper, a plate presence
 * sensor and a teaching sensor. Most public operations run inside a StateTransition chain. The
 * chain checks which module states are allowed, sets Busy or Homing while the work runs, and ends
 * in Ready. The motion itself comes either from named sequences, whose steps RunSequence
 * dispatches to the arms and then waits on, or from direct absolute moves through MoveToImpl. Arm
 * and gripper failures are turned into ServiceResponseException codes, which the auto-calibration
 * retrieve loop filters to decide between retrying and giving up. Home records a timestamp in the
 * memory cache, and HomeIfNeeded reads it to skip homing while the configured interval has not yet
 * run out.
 */
using Flash.Configuration;
using Flash.Configuration.Sequence;
using Flash.Common.Coordinate;
using Talbetra.Flash.Common.Logger;
using Flash.Common.ServiceResponse;
using Flash.Driver.TwoStateArm;
using Flash.Features.Business.HandCalibration.Abstractions.Models;
using Flash.Features.Business.Maintenance.SelfTesting.Abstractions;
using Flash.Features.LowLevel.Logging.Abstractions.Models;
using Flash.Module.Common;
using Flash.Module.Common.States;
using Flash.Module.Hand.Enums;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Utils.Time;
using Talbetra.Flash.Driver;
using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.Diagnostics;
using Talbetra.Flash.Driver.Motor;
using Talbetra.Flash.Driver.Sensor;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flash.DataModel;
using Flash.DataModel.MechanicalTeaching;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;

namespace Flash.Module.Hand
{
    public partial class HandModule : ModuleWithSequence<HandSequence, ModuleState>, IHandModule
    {
        /// <summary>
        /// Memory-cache key whose value is its own name; Home writes the last successful homing
        /// time under it and HomeIfNeeded reads it back.
        /// </summary>
        private const string HAND_MODULE_LAST_HOMING_TIME = nameof(HAND_MODULE_LAST_HOMING_TIME);
        /// <summary>
        /// When true, Home and HomeArm first ask the clearance-axis motor whether homing may start,
        /// and run escape attempts if it reports an obstacle.
        /// </summary>
        private readonly bool _advancedHomingEnabled;
        private readonly HandModuleSettings _setting;
        /// <summary>
        /// Filled on the first read of SupportSequenceArms and reused afterwards; sequence steps
        /// find their arm in it through their ArmName.
        /// </summary>
        private readonly IDictionary<string, ISupportSequenceArm> _supportSequenceArm = new Dictionary<string, ISupportSequenceArm>();

        private readonly ICacheService _cacheService;
        private readonly IMemoryCache _memoryCache;
        private readonly ISystemClock _systemClock;

        public event EventHandler<bool>? PlatePresenceSensorReadingChanged;

        public HandModule(int id, Axis3DArm handArm, Flash.Driver.TwoStateArm.Axis1DTwoStateArm gripperArm, DetectionSensor presenceSensor, DetectionSensor teachingSensor
            , HandModuleSettings setting, bool advancedHomingEnabled, ICSWLogger logger, ICacheService cacheService, ISystemClock systemClock, IMemoryCache memoryCache) 
                : base(ModuleType.Hand, id, logger, cacheService)
        {
            _setting = setting;
            _advancedHomingEnabled = advancedHomingEnabled;
            _cacheService = cacheService;
            _memoryCache = memoryCache;
            _systemClock = systemClock;
            
            HandArm = handArm;
            GripperArm = gripperArm;
            PlatePresenceSensor = presenceSensor;
            // Presence sensor readings are re-raised as this module's event, and errors from
            // either sensor put the module into fault; the teaching sensor is only read on demand,
            // so its readings are not forwarded.
            PlatePresenceSensor.ReadingChanged += PlatePresenceSensorReadingChangedHandler;
            PlatePresenceSensor.ErrorOccurred += SensorErrorOccurred;
            TeachingSensor = teachingSensor;
            TeachingSensor.ErrorOccurred += SensorErrorOccurred;
        }

        public Axis1DTwoStateArm GripperArm { get; }

        public Axis3DArm HandArm { get; }

        public DetectionSensor PlatePresenceSensor { get; }

        public DetectionSensor TeachingSensor { get; }

        /// <summary>
        /// A module counts as free only when it is Ready and not booked; a Busy, Homing or faulted
        /// module is never free.
        /// </summary>
        public bool Free => CurrentState == ModuleState.Ready && !Booked;

        public override ServiceResponseCode GenericErrorCode => ServiceResponseCode.GenericHandModuleError;

        public override ServiceResponseCode StillDetectedError => ServiceResponseCode.PlatePresenceSensorDetectPlatePositionFoundMustNotBeDetected;

        public override ServiceResponseCode NotDetectedError => ServiceResponseCode.PlatePresenceSensorDetectPlatePositionFoundMustBeDetected;

        public Coordinates Position
        {
            get
            {
                // Position is only read when the module is neither Unknown nor Fault; in those
                // states the prerequisite check handles the call instead of the arm being asked.
                return StateTransition.Prerequisite
                    .Except(ModuleState.Unknown, ModuleState.Fault)
                    .Execute(() => HandArm.Position);
            }
        }
        public IDictionary<string, ISupportSequenceArm> SupportSequenceArms
        { 
            get
            {
                // Once the map has entries the same instance is returned, so the two arms are
                // registered only once per module.
                if (_supportSequenceArm.Count != 0)
                    return _supportSequenceArm;

                // Entries are keyed by arm name, so if both arms had the same name the gripper
                // entry would replace the hand entry.
                _supportSequenceArm[HandArm.Name] = HandArm;
                _supportSequenceArm[GripperArm.Name] = GripperArm;
                return _supportSequenceArm;
            } 
        }

        /// <summary>
        /// After a fault is cleared the module sits in NotReady, so operations that require Ready
        /// are refused until Home, MoveTo or PrepareForNextRetrieve brings it back to Ready.
        /// </summary>
        protected override ModuleState StateAfterClearFault => ModuleState.NotReady;

        protected override ModuleState StateOnFault => ModuleState.Fault;

        /// <summary>
        /// Clears the hand arm first, then the gripper's base actuator directly rather than through
        /// the gripper arm object.
        /// </summary>
        protected override void ClearDeviceFaults()
        {
            _logger.LogInfo($"Module, {Name}, Clearing {Name} devices.");
            HandArm.ClearFaults();
            _logger.LogInfo($"Module, {Name}, Faults cleared.");

            GripperArm.Actuator.BaseActuator.ClearFaults();
            _logger.LogInfo($"Module, {Name}, Faults cleared.");
        }

        /// <summary>
        /// Returns four entries: the X, Y and Z motors of the hand arm, then the gripper actuator.
        /// </summary>
        protected override IEnumerable<DeviceBasicInfo> GetDeviceBasicInfo()
        {
            return new[]
            {
                DeviceBasicInfo.Create(
                    HandArm.Motors[ArmAxes.X].Name,
                    HandArm.Motors[ArmAxes.X].GetVersion,
                    HandArm.Motors[ArmAxes.X].GetSerialNumber,
                    HandArm.Motors[ArmAxes.X].GetHardwareVersion,
                    _logger),
                DeviceBasicInfo.Create(
                    HandArm.Motors[ArmAxes.Y].Name,
                    HandArm.Motors[ArmAxes.Y].GetVersion,
                    HandArm.Motors[ArmAxes.Y].GetSerialNumber,
                    HandArm.Motors[ArmAxes.Y].GetHardwareVersion,
                    _logger),
                DeviceBasicInfo.Create(
                    HandArm.Motors[ArmAxes.Z].Name,
                    HandArm.Motors[ArmAxes.Z].GetVersion,
                    HandArm.Motors[ArmAxes.Z].GetSerialNumber,
                    HandArm.Motors[ArmAxes.Z].GetHardwareVersion,
                    _logger),
                DeviceBasicInfo.Create(
                    GripperArm.Actuator.Name,
                    GripperArm.Actuator.GetVersion,
                    GripperArm.Actuator.GetSerialNumber,
                    GripperArm.Actuator.GetHardwareVersion,
                    _logger),
            };
        }

        /// <summary>
        /// The teaching sensor is not part of this report; only the hand arm, gripper and plate
        /// presence sensor are.
        /// </summary>
        protected override DiagnosticInfo GetDiagnosticInfo()
        {
            return new HandModuleDiagnosticInfo
            {
                Identifier = Name,
                HandArm = HandArm.GetDiagnosticInfo(),
                Gripper = GripperArm.GetDiagnosticInfo(),
                PlateDetectionSensor = PlatePresenceSensor.GetDiagnosticInfo(),
            };
        }

        protected override IList<MotorDiagnosticInfo> GetMotorDiagnostics()
        {
            // The hand arm motors come first and the gripper motors follow, both taken from fresh
            // diagnostic snapshots.
            List<MotorDiagnosticInfo> motorDiagnostics = new List<MotorDiagnosticInfo>();
            ArmDiagnosticInfo handArmInfo = HandArm.GetDiagnosticInfo();
            ArmDiagnosticInfo gripperArmInfo = GripperArm.GetDiagnosticInfo();
            motorDiagnostics.AddRange(handArmInfo.MotorDiagnostics);
            motorDiagnostics.AddRange(gripperArmInfo.MotorDiagnostics);
            return motorDiagnostics;
        }

        /// <summary>
        /// Walks the sequence steps in order. Wait and arm-wait steps run inline, while motion
        /// steps hand their work to the step's Execute, and the returned tasks are collected. The
        /// named continueUntil step and everything after it are skipped. Task.WaitAll at the end
        /// blocks until every collected task finishes, and rethrows any task failure wrapped in an
        /// AggregateException.
        /// </summary>
        protected override void RunSequence(ModuleSequence moduleSequence, CancellationToken cancellationToken, SequenceOverrides? overrides = null, string continueUntil = "")
        {
            var waitTasks = new List<Task>();

            foreach (var sequence in moduleSequence.Sequences)
            {
                if (sequence.Name == continueUntil)
                {
                    _logger.LogInfo($"Module={Name} Stop sequence {moduleSequence.SequenceFileName} at {continueUntil}");
                    break;
                }

                // The inner log entry is written before the cancellation check, so the first step
                // reached after cancellation is logged but not run.
                AddInnerLog($"{moduleSequence.SequenceFileName} :: {sequence.GetType().Name} :: {sequence}");

                // Breaking here still waits for the tasks already started by earlier steps before
                // returning.
                if (cancellationToken.IsCancellationRequested)
                    break;

                LogSequence(sequence);

                switch (sequence)
                {
                    case SequenceWait sequenceWait:
                        HandleWaitSequence(sequenceWait, cancellationToken);
                        break;

                    // Only the hand arm is waited on; gripper motion started by earlier steps is
                    // covered only by the final Task.WaitAll.
                    case SequenceArmWait _:
                        HandArm.WaitAll();
                        break;

                    case SequenceMotorHome sequenceMotorHome:
                        var armName = sequenceMotorHome.ArmName;
                        // The arm name must match the hand or gripper arm name; any other name
                        // makes the dictionary indexer throw KeyNotFoundException.
                        var selectedArm = SupportSequenceArms[armName];
                        var selectedAxis = selectedArm.GetAxisByMotorName(sequenceMotorHome.MotorName);

                        // A plate-conditional home step is skipped, and adds no task, when the
                        // step forbids homing with a plate and the presence sensor currently
                        // detects one.
                        if (sequenceMotorHome is SequenceMotorHomePlateConditional conditionalHome
                            && !conditionalHome.HomeWithPlate
                            && HasPlate())
                        {
                            continue;
                        }
                      
                        var homeTask = sequenceMotorHome.Execute(() => selectedArm.Home(selectedAxis, homeInverseDirection: true));
                        waitTasks.Add(homeTask);
                        break;

                    case SequenceMotorMove sequenceMotorMove:
                        // A move step without an arm name targets the hand arm.
                        var motorMoveArmName = sequenceMotorMove.ArmName ?? HandArm.Name;
                        var selectedSupportMoveArm = SupportSequenceArms[motorMoveArmName];
                        var selectedMoveArmAxis = selectedSupportMoveArm.GetAxisByMotorName(sequenceMotorMove.MotorName);
                        var moveTask = sequenceMotorMove.Execute(() => selectedSupportMoveArm.MoveAbsolute(selectedMoveArmAxis, sequenceMotorMove.Position, sequenceMotorMove.Velocity, sequenceMotorMove.Acceleration, sequentialMove: true));
                        waitTasks.Add(moveTask);
                        break;

                    case SequenceMotorUnconditionalMove sequenceMotorUnconditionalMove:
                        // Unconditional moves always go to the hand arm. The selectedAxis variable
                        // declared in the home case is reused here because all switch sections
                        // share one scope.
                        selectedAxis = HandArm.GetAxisByMotorName(sequenceMotorUnconditionalMove.MotorName);
                        var moveUnconditionalTask = sequenceMotorUnconditionalMove.Execute(() => HandArm.MoveUnconditionally(selectedAxis, sequenceMotorUnconditionalMove.Distance, sequenceMotorUnconditionalMove.Velocity, sequenceMotorUnconditionalMove.Acceleration, sequentialAxisMove: true));
                        waitTasks.Add(moveUnconditionalTask);
                        break;

                    case SequenceMultiAxisArmMove sequenceMultiAxisArmMove:
                        var moveMultipleMotorsTask = sequenceMultiAxisArmMove.Execute(() =>
                        {
                            // Only velocity and acceleration come from the step; the axis order
                            // and the sequential flag keep the HandMovementSettings defaults.
                            HandMovementSettings movementSettings = new HandMovementSettings()
                            {
                                Velocity = sequenceMultiAxisArmMove.Velocity,
                                Acceleration = sequenceMultiAxisArmMove.Acceleration,
                            };
                            HandArm.MoveAbsolute(sequenceMultiAxisArmMove.Position, movementSettings.AxisExecutionOrder, movementSettings.Velocity, movementSettings.Acceleration, movementSettings.SequentialAxisMove);
                        });
                        waitTasks.Add(moveMultipleMotorsTask);
                        break;

                    case SequenceTwoStateMove sequenceTwoStateMove:
                        var twoStateArm = GripperArm; 
                        var sequenceMoveTask = sequenceTwoStateMove.Execute(() =>
                        {
                            // The gripper is homed first when it has not been homed yet, so the
                            // two-state move starts from a known reference.
                            if(!GripperArm.IsHomed())
                            {
                                GripperArm.Home();
                            }
                            ExecuteSequenceTwoStateMove(twoStateArm, sequenceTwoStateMove.Position);
                        });
                        waitTasks.Add(sequenceMoveTask);                        
                        break;
                }
            }

            // Every motion step in the loop reaches this point only through its task, so the
            // method returns only after all hardware work it started has finished.
            Task.WaitAll(waitTasks.ToArray());
        }

        protected override void SelfTestExtended(IProgress<InstrumentTestReport> progressReport, CancellationToken cancellationToken)
        {
            try
            {
                // Diagnostics are reported in the finally block, so per-motor homing results still
                // reach the progress report when Home throws; the exception then continues to the
                // caller.
                Home();
            }
            finally
            {
                ArmDiagnosticInfo armInfo = HandArm.GetDiagnosticInfo();
                foreach (var motor in armInfo.MotorDiagnostics)
                {
                    // Five lines are reported per hand arm motor: home status, home flag position,
                    // home position, position after home and encoder position.
                    var diagnosticInfos = new[]
                    {
                        motor.Identifier + ": homeStatus=" + motor.HomeStatus,
                        $"{motor.Identifier}: homeFlag={motor.HomeFlagPosition}",
                        $"{motor.Identifier}: homePos={motor.HomePosition}",
                        $"{motor.Identifier}: posAfterHome={motor.PositionAfterHome}",
                        $"{motor.Identifier}: encoderPos={motor.EncoderPositionAfterHome}"
                    };
                    foreach (var diagnosticInfo in diagnosticInfos)
                    {
                        progressReport.Report(InstrumentTestReport.Success(diagnosticInfo));
                    }
                }

                ArmDiagnosticInfo gripperInfo = GripperArm.GetDiagnosticInfo();
                foreach (var gripperMotor in gripperInfo.MotorDiagnostics)
                {
                    // The gripper motors get the same five lines as the hand arm motors.
                    var diagnosticInfos = new[]
                    {
                        gripperMotor.Identifier + ": homeStatus=" + gripperMotor.HomeStatus,
                        $"{gripperMotor.Identifier}: homeFlag={gripperMotor.HomeFlagPosition}",
                        $"{gripperMotor.Identifier}: homePos={gripperMotor.HomePosition}",
                        $"{gripperMotor.Identifier}: posAfterHome={gripperMotor.PositionAfterHome}",
                        $"{gripperMotor.Identifier}: encoderPos={gripperMotor.EncoderPositionAfterHome}"
                    };
                    foreach (var diagnosticInfo in diagnosticInfos)
                    {
                        progressReport.Report(InstrumentTestReport.Success(diagnosticInfo));
                    }
                }
            }
        }

        protected override void SelfTestPlateSensorCheck(IProgress<InstrumentTestReport> progressReport, CancellationToken cancellationToken)
        {
            var sensorInfo = PlatePresenceSensor.GetDiagnosticInfo();
            // Reports the current detection state as a success line; only a sensor exception would
            // make this check fail.
            progressReport.Report(InstrumentTestReport.Success($"{sensorInfo.Identifier}: detectPlate={sensorInfo.PlateDetected}"));
        }

        /// <summary>
        /// Checks are made in this order: not homed or still moving gives Undefined; upper limit
        /// switch active gives UnGripped; plate detected with motor error "0" gives Gripped; lower
        /// limit switch active gives Gripped; anything else gives Undefined. For example, a homed,
        /// idle gripper with the lower switch active and no plate reads as Gripped.
        /// </summary>
        public GripperPosition GetGripperPosition()
        {
            bool isHomed = GripperArm.IsHomed();
            bool isMoving = GripperArm.IsMoving();

            ArmDiagnosticInfo gripperInfo = GripperArm.GetDiagnosticInfo();
            // First throws InvalidOperationException if no gripper motor has the two-state base
            // identifier.
            MotorDiagnosticInfo gripperMotor = gripperInfo.MotorDiagnostics.First(m => m.Identifier == DeviceType.TwoStateArmBase.ToString());

            bool hasPlate = HasPlate();
            // The motor status text is searched for the upper limit switch flag, which this method
            // treats as the open position.
            bool ungripStateSensor = gripperMotor.MotorStatus.Contains("UPPER_LIMIT_SWITCH_ACTIVATED");
            _logger.LogDebug($"Check is gripper gripped: isHomed:{isHomed}, isMoving:{isMoving}, hasPlate:{hasPlate},  motorDiagnostics:{gripperMotor} ");
            if (!isHomed || isMoving)
            {
                return GripperPosition.Undefined;
            }
            else if (ungripStateSensor)
            {
                return GripperPosition.UnGripped;
            }
            else if (hasPlate && gripperMotor.MotorError == "0" && !ungripStateSensor)
            {
                return GripperPosition.Gripped;
            }
            else if (gripperMotor.MotorStatus.Contains("LOWER_LIMIT_SWITCH_ACTIVATED"))
            {
                return GripperPosition.Gripped;
            }
            else
            {
                return GripperPosition.Undefined;
            }
        }

        public void Abort()
        {
            throw new NotImplementedException("implemented later if we have the use case");
        }

        public Coordinates ClampTargetPosition(Coordinates targetPosition)
        {
            _logger.LogDebug($"Module, {Name} REQ target={targetPosition}");
            // The arm does the clamping; both the requested and the clamped values are logged so a
            // changed target can be traced.
            var clampedValue = HandArm.ClampTargetPosition(targetPosition);
            _logger.LogDebug($"Module, {Name} RES target={targetPosition} clamped={clampedValue}");
            return clampedValue;
        }

        public (Coordinates Lower, Coordinates Upper) GetTravelLimits()
        {
            _logger.LogDebug($"Module, {Name} REQ ");
            // The arm fills both limits through out parameters, and they are returned together as
            // a tuple.
            HandArm.GetTravelLimits(out var lowerCoordinates, out var upperCoordinates);
            _logger.LogDebug($"Module, {Name} RES lower={lowerCoordinates}, upper={upperCoordinates}");
            return (lowerCoordinates, upperCoordinates);
        }

        public (double Lower, double Upper) GetZAxisTravelLimitsForImaging()
        {
            _logger.LogDebug($"Module, {Name} REQ imaging Z:");
            // These are the Z motor's imaging travel limits from its settings, not the general
            // travel limits returned by GetTravelLimits.
            var imagingSetting = HandArm.Motors[ArmAxes.Z].GetSetting().ImagingTravelLimit;
            double zLowerLimit = imagingSetting.LowerLimit;
            double zUpperLimit = imagingSetting.UpperLimit;
            _logger.LogDebug($"Module, {Name} RES imaging Z: lower={zLowerLimit}, upper={zUpperLimit}");
            return (zLowerLimit, zUpperLimit);
        }

        public void Grip()
        {
            _logger.LogDebug($"Module, {Name}, ");
            AddInnerLog("Grip");
            // Needs Ready, shows Busy while the gripper closes, and returns to Ready; the
            // actuator's default activation parameters are used.
            StateTransition.Prerequisite.Any(ModuleState.Ready).Begin(ModuleState.Busy).End(ModuleState.Ready).Execute(() => GripImpl());
        }
        public void Grip(double activatedPosition, byte gripAttempts)
        {
            _logger.LogDebug($"Module, {Name}, ");
            AddInnerLog("Grip");
            // Arguments are passed as attempts first, then position, matching GripImpl's parameter
            // order, which is the reverse of this overload's.
            StateTransition.Prerequisite.Any(ModuleState.Ready).Begin(ModuleState.Busy).End(ModuleState.Ready).Execute(() => GripImpl(gripAttempts, activatedPosition));
        }

        public void GripWithRecovery(FloatPosition handRecoverySafePosition)
        {
            _logger.LogDebug($"Grip with recovery - start. Safe position for hand to clean gripper error: {handRecoverySafePosition} ");
            
            // The exception handler moves the hand to the given recovery position, clears faults
            // on the gripper, homes it and opens it, then moves the hand back to where it was. If
            // any of these steps fails, the original exception is allowed out.
            StateTransition.Prerequisite.Any(ModuleState.Ready).Begin(ModuleState.Busy).End(ModuleState.Ready)
                .OnException(e => 
                {
                    //Fallback - try to gripping it again by taking hand in safe position, clean gripper actuator, and gripping again
                    //hand may still have plate, we assume that the exception is limited to actuator
                    try
                    {
                        // The current position is captured before the move to the recovery
                        // position, so the hand can be returned to exactly this point afterwards.
                        FloatPosition currentPosition = new FloatPosition(Position);
                        _logger.LogError(GenerateLogGripWithRecoveryErrorMessage(handRecoverySafePosition, currentPosition, e));
                        _logger.LogInfo("Grip with recovery - Proceeding gripper repair actions.");
                        //safe position for hand
                        MoveToImpl(new Coordinates(handRecoverySafePosition.X, handRecoverySafePosition.Y, handRecoverySafePosition.Z));

                        //brute force gripper into home position
                        GripperArm.ClearFaults();
                        // Homing then deactivating leaves the gripper open; the grip itself is not
                        // repeated inside this handler.
                        GripperArm.Home();
                        GripperArm.Deactivate();

                        //move hand back
                        MoveToImpl(new Coordinates(currentPosition.X, currentPosition.Y, currentPosition.Z));
                    }
                    catch { return true; } //recovery fails - stop trying, let exception go out

                    return false; //silently eat up exception in StateTransition, so we can try to grip it again

                })
                .Execute(() => GripImpl());
        }

        public bool HasPlate()
        {
            _logger.LogDebug($"Module, {Name} REQ ");
            // Sensor exceptions are not caught here; use the overload with a result code to get a
            // null reading instead.
            var resultValue = PlatePresenceSensor.IsDetected();
            _logger.LogDebug($"Module, {Name} RES value={resultValue}");
            return resultValue;
        }

        /// <summary>
        /// Returns null and sets the exception's code when the sensor throws
        /// ServiceResponseException; any other exception type still propagates. On success the code
        /// stays None.
        /// </summary>
        public bool? HasPlate(out ServiceResponseCode resultCode)
        {
            _logger.LogDebug($"Module, {Name} REQ ");
            bool? resultValue = null;
            resultCode = ServiceResponseCode.None;

            try
            {
                resultValue = PlatePresenceSensor.IsDetected();
            }
            catch (ServiceResponseException ex)
            {
                resultCode = ex.ResponseCode;
                _logger.LogException("Error occurred while getting plate sensor value", ex);
            }

            _logger.LogDebug($"Module, {Name} RES value={resultValue}, code={resultCode}");
            return resultValue;
        }

        public void Home()
        {
            _logger.LogDebug($"Module, {Name}, ");
            // Allowed from NotReady or Ready, shows Homing during the work and ends in Ready. Any
            // failure, including a failed escape, is rethrown as ModuleHomingError with the cause
            // as inner exception.
            StateTransition.Prerequisite.Any(ModuleState.NotReady, ModuleState.Ready).Begin(ModuleState.Homing).End(ModuleState.Ready).Execute(()=>
            {
                try
                {
                    // With advanced homing on and an obstacle reported on the clearance axis,
                    // escape sequences are tried first; homing is abandoned if none of them clears
                    // the path.
                    if (_advancedHomingEnabled && !IsSafeToHome())
                    {
                        _logger.LogInfo($"Module, {Name}, Obstacle in the homing path detected");
                        bool successToEscape = TryEscapeAttempt();
                        if (!successToEscape)
                        {
                            throw new InvalidOperationException($@"Unable to home the module due to obstacle in the homing path.");
                        }
                    }
                    RunSequence(HandSequence.Home);

                    // The timestamp is written only after the Home sequence completes, so a failed
                    // homing leaves the previous time in the cache.
                    var now = _systemClock.UtcNow;
                    _memoryCache.Set(HAND_MODULE_LAST_HOMING_TIME, now);
                    _logger.LogDebug($@"Last homing time updated to {now}");
                }
                catch (Exception ex)
                {
                    throw new ServiceResponseException("Error occurred when homing hand module", ServiceResponseCode.ModuleHomingError, ex);
                }
            });
        }

        /// <summary>
        /// Uses the same state rules and obstacle check as Home, but homes only the hand arm
        /// directly instead of running the Home sequence. It does not update the cached homing
        /// time, so HomeIfNeeded does not count it.
        /// </summary>
        public void HomeArm()
        {
            _logger.LogDebug($"Module, {Name}");
            AddInnerLog("Home arm");
            StateTransition.Prerequisite.Any(ModuleState.NotReady, ModuleState.Ready).Begin(ModuleState.Homing).End(ModuleState.Ready).Execute(() =>
            {
                try
                {
                    if (_advancedHomingEnabled && !IsSafeToHome())
                    {
                        _logger.LogInfo($"Module, {Name}, Obstacle in the homing path detected");
                        bool successToEscape = TryEscapeAttempt();
                        if (!successToEscape)
                        {
                            throw new InvalidOperationException($@"Unable to home the module due to obstacle in the homing path.");
                        }
                    }
                    HandArm.Home(false);
                }
                catch (Exception ex)
                {
                    throw new ServiceResponseException("Error occurred when homing hand module", ServiceResponseCode.ModuleHomingError, ex);
                }
            });
        }

        public void HomeIfNeeded()
        {
            // When the entry is missing, value is false and lastHomingTime is the default
            // DateTime; the code below then homes regardless of the computed time.
            bool value = _memoryCache.TryGetValue(HAND_MODULE_LAST_HOMING_TIME, out DateTime lastHomingTime);
            SystemSettings systemSetting = _cacheService.GetSystemSettings();
            // For example, a last homing at 08:00 UTC with a 4-hour interval gives 12:00: a call
            // at 12:30 homes, while a call at 11:00 skips.
            DateTime nextHomingTime = lastHomingTime.AddHours(systemSetting.HandHomingTimeIntervalInHours);

            _logger.LogDebug(@"Last homing time: " + lastHomingTime.ToString());
            _logger.LogDebug(@"Next homing time: " + nextHomingTime.ToString());

            // Homes when no time is cached or the interval has passed; Home's own prerequisite
            // still requires NotReady or Ready.
            if (!value || nextHomingTime < _systemClock.UtcNow)
            {
                _logger.LogDebug(@"Hand module will be homed as it has not been homed for a while.");
                Home();
            }
            else
            {
                _logger.LogDebug(@"Hand module has been homed recently. No need to home.");
            }
        }

        public void Initialize()
        {
            _logger.LogDebug($"Module, {Name}, ");
            AddInnerLog("Initialize");
            // Only allowed from Unknown, and moves to NotReady; the hand arm is initialized before
            // the gripper. A failure is logged and rethrown as CoreClientError.
            StateTransition.Prerequisite.Any(ModuleState.Unknown).Begin(ModuleState.NotReady).Execute(() =>
             {
                 try
                 {
                     HandArm.Initialize();
                     GripperArm.Initialize();
                 }
                 catch (Exception ex)
                 {
                     _logger.LogException("Error occurred when initializing hand module", ex);
                     throw new ServiceResponseException("Error occurred when initializing hand module", ServiceResponseCode.CoreClientError, ex);
                 }
             });
        }

        public bool IsTeachingSensorDetectPlate()
        {
            _logger.LogDebug($"Module, {Name} REQ ");
            // The teaching sensor reading is taken fresh on each call; exceptions from the sensor
            // are not caught.
            bool result = TeachingSensor.IsDetected();
            _logger.LogDebug($"Module, {Name} RES detected={result}");
            return result;
        }

        public void MoveTo(Coordinates position, HandMovementSettings movementSettings = null)
        {
            // Accepts NotReady as well as Ready and always ends in Ready, so a successful move
            // also brings a module out of NotReady, for example after a fault has been cleared.
            StateTransition.Prerequisite.Any(ModuleState.Ready, ModuleState.NotReady)
                .Begin(ModuleState.Busy)
                .End(ModuleState.Ready)
                .Execute(() => MoveToImpl(position, movementSettings));
        }

        public void MoveToScan(PlatePositionAtDrawer position)
        {
            _logger.LogInfo($"Module, {Name}, target={position}");
            // Only from Ready; the drawer position decides which scan sequence runs.
            StateTransition.Prerequisite.Any(ModuleState.Ready)
                .Begin(ModuleState.Busy)
                .End(ModuleState.Ready)
                .Execute(() =>
                {
                    try
                    {
                        RunSequence(PlatePositionToHandSequence.ToScanSequence(position));
                    }
                    catch (Exception ex)
                    {
                        // HandleHandMovingException never returns normally, so every failure
                        // leaves here as a ServiceResponseException.
                        HandleHandMovingException(ex);
                    }
                });
        }

        public void PrepareForNextRetrieve()
        {
            // Sets Ready without any prerequisite check, whatever state the module was in.
            ChangeState(ModuleState.Ready);
        }

        public void ReleaseHand()
        {
            // Faults are cleared first, then the booking is dropped, and only then is Ready
            // forced, so the module ends Ready and unbooked.
            ClearFault();
            this.BookedBy = null;
            PrepareForNextRetrieve();
        }

        public void Retrieve(PlatePosition positionFrom)
        {
            _logger.LogInfo($"Module, {Name}, target={positionFrom}");
            StateTransition.Prerequisite.Any(ModuleState.Ready)
                .Begin(ModuleState.Busy)
                .End(ModuleState.Ready)
                .Execute(() =>
                {
                    try
                    {
                        // The plate position picks the retrieve sequence; its steps move, grip and
                        // withdraw as that sequence file defines.
                        RunSequence(PlatePositionToHandSequence.ToRetrieveSequence(positionFrom));
                    }
                    catch (Exception ex)
                    {
                        HandleHandMovingException(ex);
                    }
                });
        }

        public void EnterToModule(PlatePosition positionTo)
        {
            _logger.LogInfo($@"Module, {Name}, target={positionTo.GetTargetName()}");
            // The retrieve sequence stops before the Z pickup-position step, so that step and all
            // later ones are left to the caller's own moves.
            var stopSequenceName= SequenceNamesConstants.AxisPickupPlatePositionName(Axis.Z);
            StateTransition.Prerequisite.Any(ModuleState.Ready)
                .Begin(ModuleState.Busy)
                .End(ModuleState.Ready)
                .Execute(() =>
                {
                    try
                    {
                        // No sequence overrides are passed; only the stop step name changes how
                        // much of the sequence runs.
                        RunSequence(PlatePositionToHandSequence.ToRetrieveSequence(positionTo), null, stopSequenceName);
                    }
                    catch (Exception ex)
                    {
                        HandleHandMovingException(ex);
                    }
                });
        }

        /// <summary>
        /// Backs the hand out of a retrieve position using the retrieve sequence's own step
        /// targets: first Z to its initial position together with Y to its pickup position, then Y
        /// to its initial position if requested, then a full Home only when both flags are true. It
        /// returns at once when the hand is already Ready at the origin.
        /// </summary>
        public void EscapeFromRetrieve(PlatePosition positionFrom, bool backToInitialAxisY = true, bool withHome = true)
        {
            if (IsHomed())
            {
                _logger.LogInfo($@"Module Hand, already homed");
                return;
            }
            _logger.LogInfo($@"Module Hand, target={positionFrom.GetTargetName()}");
            var sequence = GetSequence(PlatePositionToHandSequence.ToRetrieveSequence(positionFrom));
            // First throws InvalidOperationException when no step has the expected name; a null
            // result here means the step exists but is not a motor move, and that case is reported
            // as ModuleError.
            var pickUpPositionZ = sequence.Sequences
                .First(x => x.Name == SequenceNamesConstants.AxisInitialPositionName(Axis.Z)) as SequenceMotorMove;
            var pickUpPositionY = sequence.Sequences
                .First(x => x.Name == SequenceNamesConstants.AxisPickupPlatePositionName(Axis.Y)) as SequenceMotorMove;
            if (pickUpPositionZ == null || pickUpPositionY == null)
            {
                throw new ServiceResponseException("Incorrect sequence", ServiceResponseCode.ModuleError);
            }

            // Only Z and Y are given, and both use the Z step's velocity and acceleration with
            // sequential axis movement.
            Coordinates positionTo = new Coordinates { [Axis.Z] = pickUpPositionZ.Position, [Axis.Y] = pickUpPositionY.Position };
            MoveTo(positionTo,
                new HandMovementSettings { Velocity = pickUpPositionZ.Velocity, Acceleration = pickUpPositionZ.Acceleration, SequentialAxisMove = true });

            // Y is sent back to its initial position with the speed settings of that Y step.
            if (backToInitialAxisY)
            {
                var initialPositionY = sequence.Sequences
                    .First(x => x.Name == SequenceNamesConstants.AxisInitialPositionName(Axis.Y)) as SequenceMotorMove;
                if (initialPositionY == null)
                {
                    throw new ServiceResponseException("Incorrect sequence", ServiceResponseCode.ModuleError);
                }
                MoveTo(new Coordinates { [Axis.Y] = initialPositionY.Position }, new HandMovementSettings { Velocity = initialPositionY.Velocity, Acceleration = initialPositionY.Acceleration, SequentialAxisMove = true });
            }

            // The non-short-circuit & still evaluates like && for booleans; for example,
            // backToInitialAxisY false with withHome true skips Home.
            if(backToInitialAxisY & withHome)
            {
                Home();
            }
        }

        public void SecureForTransport()
        {
            _logger.LogDebug($"Module, {Name}, SecureForTransport");
            // ShuttingDown is accepted as well as Ready, but success always ends in Ready.
            StateTransition.Prerequisite.Any(ModuleState.Ready, ModuleState.ShuttingDown)
                .Begin(ModuleState.Busy)
                .End(ModuleState.Ready)
                .Execute(() =>
                {
                    try
                    {
                        RunSequence(HandSequence.SecureForTransport);
                    }
                    catch (Exception ex)
                    {
                        HandleHandMovingException(ex);
                    }
                });
        }

        public void Store(PlatePosition positionTo)
        {
            _logger.LogInfo($"Module, {Name}, target={positionTo}");
            StateTransition.Prerequisite.Any(ModuleState.Ready)
                .Begin(ModuleState.Busy)
                .End(ModuleState.Ready)
                .Execute(() =>
                {
                    try
                    {
                        // The target plate position picks the store sequence, and any failure is
                        // converted by HandleHandMovingException.
                        RunSequence(PlatePositionToHandSequence.ToStoreSequence(positionTo));
                    }
                    catch (Exception ex)
                    {
                        HandleHandMovingException(ex);
                    }
                });
        }

        public void UnGrip()
        {
            _logger.LogDebug($"Module, {Name}, ");
            AddInnerLog("UnGrip");
            // Passes UnGripImpl as a method group; like Grip, it needs Ready and returns to Ready.
            StateTransition.Prerequisite.Any(ModuleState.Ready).Begin(ModuleState.Busy).End(ModuleState.Ready).Execute(UnGripImpl);
        }

        /// <summary>
        /// Tries up to five grips, each one shifted further along the given axis from the taught
        /// pickup position. On success it returns the hand coordinates and backs out without
        /// homing. Codes returned in the result mean no plate was found or the run was aborted;
        /// grip failures on the fifth attempt, hand move errors and other service errors are
        /// thrown.
        /// </summary>
        public RetrieveAutoCalibrationResult RetrieveWithAutoCalibrationAxis(
            Axis axis,
            PlatePosition positionFrom,
            bool raiseAxisPosition,
            string directionName,
            ref bool aborted
        )
        {
            // True for modules with a clamper. It decides both whether each attempt re-enters the
            // module and whether recovery between attempts backs the hand out to the initial Y
            // position.
            bool plateIsInModule = positionFrom.Module is IModuleWithClamper;
            var specificAxisPlatePickupPositionName = SequenceNamesConstants.AxisPickupPlatePositionName(axis);
            HandSequence targetHandSequence = PlatePositionToHandSequence.ToRetrieveSequence(positionFrom);
            ModuleSequence sequence = GetSequence(targetHandSequence);
            // The pickup step for the calibrated axis supplies the velocity and acceleration used
            // for every shifted move.
            var axisPickupPositionSequence = sequence.Sequences
                .First(x => x.Name == specificAxisPlatePickupPositionName) as SequenceMotorMove;
            if (axisPickupPositionSequence == null)
            {
                throw new ServiceResponseException($"[RetrieveAutoCalibration] Incorrect sequence", ServiceResponseCode.RetrieveAutoCalibrationFailAlreadyGrippedMechanicallyTeachedPosition);
            }

            string targetName = positionFrom.GetTargetName();
            // The step size per attempt comes from the teaching settings stored for this target.
            HandTeachingSettings handTeachingSettings = _cacheService.GetHandTeachingSettings(targetName);
            for (var moveAttempt = 1; moveAttempt <= 5; moveAttempt++)
            {
                // Each attempt first checks that the plate is still either in the source module or
                // in the hand; if neither sees it, the loop ends with a no-plate result instead of
                // an exception.
                if(!CheckPlatePositionInModule(positionFrom) && !HasPlate())
                {
                    _logger.LogError($"[RetrieveAutoCalibration] During attempt #{moveAttempt} plate wasn't detected in Hand neither in {positionFrom.GetTargetName()}. Params [target={positionFrom.GetTargetName()}, Axis={axis}, Dir={directionName}]." +
                        $"Return result with error ({(int)ServiceResponseCode.RetrieveAutoCalibrationFailedNoPlateInHand}) {ServiceResponseCode.RetrieveAutoCalibrationFailedNoPlateInHand}");
                    return new RetrieveAutoCalibrationResult(ServiceResponseCode.RetrieveAutoCalibrationFailedNoPlateInHand);
                }

                // The abort flag is only read here, once at the start of each attempt, so an abort
                // takes effect between attempts, not during a move.
                if (aborted)
                {
                    return new RetrieveAutoCalibrationResult(ServiceResponseCode.ModuleAborted);
                }

                if (plateIsInModule)
                {
                    // by default hand is already is in Y-axis initial position, need to move back to pickup position
                    EnterToModule(positionFrom);
                }
                // The Z pickup step is looked up again on each attempt, and the hand is moved to
                // that height before the shift is applied.
                var initialPositionZSequence = sequence.Sequences
                    .First(x => x.Name == SequenceNamesConstants.AxisPickupPlatePositionName(Axis.Z)) as SequenceMotorMove;
                if (initialPositionZSequence == null)
                {
                    throw new ServiceResponseException($"[RetrieveAutoCalibration] Incorrect sequence", ServiceResponseCode.RetrieveAutoCalibrationFailAlreadyGrippedMechanicallyTeachedPosition);
                }

                MoveTo(new Coordinates { [Axis.Z] = initialPositionZSequence.Position }, new HandMovementSettings { Acceleration = initialPositionZSequence.Acceleration, Velocity = initialPositionZSequence.Velocity, SequentialAxisMove = true });
                // The offset grows with the attempt number from the position read just after the Z
                // move. For example, a step of 0.5 on attempt 3 gives +1.5 when raising or -1.5
                // when lowering along the axis.
                Coordinates newPosition = raiseAxisPosition
                        ? Position + new Coordinates { [axis] = handTeachingSettings.AutoCalibrationPositionDifference * moveAttempt }
                        : Position - new Coordinates { [axis] = handTeachingSettings.AutoCalibrationPositionDifference * moveAttempt };
                string errorMessage = "";
                try
                {
                    _logger.LogInfo($@"[RetrieveAutoCalibration] Attempt #{moveAttempt} to new position [target={positionFrom.GetTargetName()}, Axis={axis}, Dir={directionName}, " +
                                $@"Pos={newPosition[axis]}, Vel={axisPickupPositionSequence.Velocity}, Acc={axisPickupPositionSequence.Acceleration}, sequentialAxisMove=true]");

                    MoveTo(newPosition, new HandMovementSettings { Velocity = axisPickupPositionSequence.Velocity, Acceleration = axisPickupPositionSequence.Acceleration, SequentialAxisMove = true });
                    // The activated position comes from the gripper X-axis validated settings, and
                    // two grip attempts are allowed per calibration attempt.
                    Grip(_setting.GripperSetting.AxisSetting[ArmAxes.X].ValidatedMoveSetting.ActivatedPosition, 2);

                    if (HasPlate())
                    {
                        _logger.LogInfo($@"[RetrieveAutoCalibration] Attempt #{moveAttempt} to new position finish. [target={positionFrom.GetTargetName()}, Axis={axis}, Dir={directionName}, newPos={newPosition[axis]}]");
                        // The coordinates are taken before EscapeFromRetrieve moves the hand, so
                        // the result holds the position where the grip succeeded.
                        RetrieveAutoCalibrationResult result = new RetrieveAutoCalibrationResult(ServiceResponseCode.None)
                        { FinalCoordinates = (Coordinates)Position.Clone() };

                        EscapeFromRetrieve(positionFrom, true, false);
                        return result;
                    }
                    else
                    {
                        errorMessage = $@"[RetrieveAutoCalibration] During attempt #{moveAttempt} auto calibration to new position [target={positionFrom.GetTargetName()}, Axis={axis}, Dir={directionName}, " +
                                $@"Pos={newPosition[axis]}, Vel={axisPickupPositionSequence.Velocity}, Acc={axisPickupPositionSequence.Acceleration}, sequentialAxisMove=true]. " +
                                $@"Hand gripper couldn't grip plate. {(moveAttempt == 5 ? "Proceed to next calibration step" : "Proceed to next attempt")}";
                        _logger.LogInfo(errorMessage);
                        // This exception carries a code the first catch does not match, so the
                        // general catch below logs it and rethrows it.
                        if (moveAttempt == 5)
                            throw new ServiceResponseException(errorMessage, ServiceResponseCode.RetrieveAutoCalibrationFailAlreadyGrippedMechanicallyTeachedPosition);

                        // Between attempts the hand is backed out without homing, and the gripper
                        // is homed and opened again before the next shift.
                        HandleRetrieveAutoCalibrationException(positionFrom, plateIsInModule, false);
                    }
                }
                catch (ServiceResponseException ex) when (ex.ResponseCode == ServiceResponseCode.GripperError || ex.ResponseCode == ServiceResponseCode.ModuleError)
                {
                    // GripImpl wraps any grip failure as GripperError, which makes it a retryable
                    // case here; ModuleError comes from hand moves or from the recovery helper.
                    _logger.LogInfo($@"[RetrieveAutoCalibration] During attempt #{moveAttempt} auto calibration to new position [target={positionFrom.GetTargetName()}, Axis={axis}, Dir={directionName}, " +
                                $@"Pos={newPosition[axis]}, Vel={axisPickupPositionSequence.Velocity}, Acc={axisPickupPositionSequence.Acceleration}, sequentialAxisMove=true]. " +
                                $@"Hand gripper couldn't grip plate. {(moveAttempt == 5 ? "Proceed to next calibration step" : "Proceed to next attempt")}");

                    // A ModuleError ends the whole calibration at any attempt and is rethrown
                    // unchanged, for example when the hand cannot move further along the axis.
                    if (ex.ResponseCode == ServiceResponseCode.ModuleError)
                    {
                        _logger.LogWarn($@"[RetrieveAutoCalibration] Hand cannot move further on [target={positionFrom.GetTargetName()} , Axis={axis}, Dir={directionName}]. " +
                            $@"Error ({(int)ServiceResponseCode.ModuleError}){ServiceResponseCode.ModuleError} raised. " +
                            $@"Proceed to next calibration step.");

                        throw;
                    }

                    // On the fifth attempt a gripper failure is rethrown with the calibration
                    // failure code, keeping the gripper error as the inner exception.
                    if (moveAttempt == 5)
                    {
                        throw new ServiceResponseException(ex.Message, ServiceResponseCode.RetrieveAutoCalibrationFailAlreadyGrippedMechanicallyTeachedPosition, ex);
                    }

                    // This call sits inside the catch block, so a ModuleError it raises goes
                    // straight to the caller instead of back through these filters.
                    HandleRetrieveAutoCalibrationException(positionFrom, plateIsInModule, false);
                }
                catch (ServiceResponseException ex)
                {
                    // Any other service code, including the fifth-attempt failure thrown inside
                    // the try block, is logged with its exception and rethrown.
                    _logger.LogError($@"[RetrieveAutoCalibration] During attempt #{moveAttempt} auto calibration to new position [Axis={axis}, Dir={directionName}, " +
                                $@"Pos={newPosition[axis]}, Vel={axisPickupPositionSequence.Velocity}, Acc={axisPickupPositionSequence.Acceleration}, sequentialAxisMove=true] exception occur", ex);
                    throw;
                }
            }
            return new RetrieveAutoCalibrationResult(ServiceResponseCode.RetrieveAutoCalibrationFailAlreadyGrippedMechanicallyTeachedPosition);
        }

        /// <summary>
        /// Enters the module up to the Z pickup step, moves straight to the given coordinates at
        /// the Z pickup step's speed, grips with default settings and backs out to the initial Y
        /// position without homing.
        /// </summary>
        public void RetrieveWithFixedPickupPosition(PlatePosition positionFrom, Coordinates pickupCoordinates)
        {
            _logger.LogInfo($@"Module, {Name}, target={positionFrom.GetTargetName()}, pickupCoordinates=[{pickupCoordinates}]");

            EnterToModule(positionFrom);

            HandSequence targetHandSequence = PlatePositionToHandSequence.ToRetrieveSequence(positionFrom);
            ModuleSequence sequence = GetSequence(targetHandSequence);
            // FirstOrDefault is used here, so a missing step also ends up as the service exception
            // below rather than as InvalidOperationException.
            var initialPositionZSequence = sequence.Sequences
                 .FirstOrDefault(x => x.Name == SequenceNamesConstants.AxisPickupPlatePositionName(Axis.Z)) as SequenceMotorMove;
            if (initialPositionZSequence == null)
            {
                throw new ServiceResponseException("Incorrect sequence", ServiceResponseCode.RetrieveAutoCalibrationFailAlreadyGrippedMechanicallyTeachedPosition);
            }
            MoveTo(pickupCoordinates, new HandMovementSettings { Acceleration = initialPositionZSequence.Acceleration, Velocity = initialPositionZSequence.Velocity, SequentialAxisMove = true });
            Grip();
            EscapeFromRetrieve(positionFrom, true, false);
        }

        /// <summary>
        /// Clears the fault, then backs the hand out through EscapeFromRetrieve. When no home is
        /// required, it also homes and opens the gripper; UnGrip needs Ready, which the MoveTo
        /// calls inside EscapeFromRetrieve end in. Any failure becomes ModuleError with the cause
        /// as inner exception.
        /// </summary>
        public void HandleRetrieveAutoCalibrationException(PlatePosition positionFrom, bool backToInitialYPosition, bool handRequireHome)
        {
            try
            {
                ClearFault();
                EscapeFromRetrieve(positionFrom, backToInitialYPosition, handRequireHome);
                if(!handRequireHome)
                {
                    GripperArm.Home();
                    UnGrip();
                }                    
            }
            catch (Exception ex)
            {
                var errorMessage = $@"[RetrieveAutoCalibration] Cannot home correctly Hand module. Retrieve auto calibration interrupted. errorCode=[({(int)ServiceResponseCode.ModuleError}) {ServiceResponseCode.ModuleError}]";
                _logger.LogError(errorMessage);
                throw new ServiceResponseException(errorMessage, ServiceResponseCode.ModuleError, ex);
            }
        }

        private bool IsHomed()
        {
            // The hand counts as homed only when the state is Ready and Position equals the
            // coordinate with X, Y and Z all at 0.
            Coordinates homedPosition = new Coordinates { [Axis.Z] = 0, [Axis.Y] = 0, [Axis.X] = 0 };
            _logger.LogInfo($"Module Hand, Check if Hand is homed, CurrentState={CurrentState} Position={Position}");
            return CurrentState == ModuleState.Ready && Position == homedPosition;
        }

        private string GenerateLogGripWithRecoveryErrorMessage(FloatPosition handRecoverySafePosition, FloatPosition currentPosition, Exception e)
        {
            // A ServiceResponseException keeps its own code, and any other exception is logged as
            // GripperError. When the inner exception is a MotorException, its message is put in
            // front of the outer one.
            ServiceResponseCode code = (e is ServiceResponseException ex) ? ex.ResponseCode : ServiceResponseCode.GripperError;
            string message = (e.InnerException is MotorException mrx) ? mrx.Message + ". " + e.Message
                                                                      : e.Message;
            return $"Grip with recovery - gripper fail to grip, error code: {code}, error message: {message}." +
                   $" Safe position:{handRecoverySafePosition}, current hand position:{currentPosition}.";
        }


        /// <summary>
        /// Without settings, a default HandMovementSettings supplies axis order, speed and
        /// sequencing. Move failures go through HandleHandMovingException, so arm error codes
        /// become specific service codes.
        /// </summary>
        private void MoveToImpl(Coordinates position, HandMovementSettings movementSettings = null)
        {
            movementSettings ??= new HandMovementSettings();
            _logger.LogInfo($"Module, {Name}, {movementSettings}");
            try
            {
                HandArm.MoveAbsolute(position, 
                    movementSettings.AxisExecutionOrder, 
                    movementSettings.Velocity, 
                    movementSettings.Acceleration, 
                    movementSettings.SequentialAxisMove);
            }
            catch (Exception ex)
            {
                HandleHandMovingException(ex);
            }
        }

        private void GripImpl(byte? gripAttempts=null, double? activatedPosition=null)
        {
            try
            {
                // Both values must be present to use the explicit overload; if either is null, the
                // actuator's default activation is used.
                if (activatedPosition != null && gripAttempts != null )
                {
                    GripperArm.Activate((double)activatedPosition, (byte)gripAttempts);
                }
                else
                {
                    GripperArm.Activate();
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a ServiceResponseException with its own code, is
                // rewrapped as GripperError; callers filter on that code.
                throw new ServiceResponseException("Error occurred when closing the gripper", ServiceResponseCode.GripperError, ex);
            }
        }

        private void UnGripImpl()
        {
            try
            {
                GripperArm.Deactivate();
            }
            catch (Exception ex)
            {
                // Opening failures are rewrapped the same way, with GripperError as the code.
                throw new ServiceResponseException("Error occurred when opening the gripper", ServiceResponseCode.GripperError, ex);
            }
        }

        private void Escape()
        {
            // Only allowed while Homing or ShuttingDown, and sets no state of its own, so during
            // Home the module stays in Homing while the escape sequence runs.
            StateTransition.Prerequisite.Any(ModuleState.Homing, ModuleState.ShuttingDown).Execute(() =>
            {
                RunSequence(HandSequence.Escape);
            });
        }

        /// <summary>
        /// Left activates the arm, Center homes its X axis with the flag set to true, and Right
        /// deactivates it; any other value starts nothing, and in every case the method waits for
        /// the arm before returning.
        /// </summary>
        private static void ExecuteSequenceTwoStateMove(TwoStateArmBase twoStateArm, TwoStatePosition position)
        {
            switch (position)
            {
                case TwoStatePosition.Left:
                    twoStateArm.Activate();
                    break;
                case TwoStatePosition.Center:
                    twoStateArm.Home(ArmAxes.X, true);
                    break;
                case TwoStatePosition.Right:
                    twoStateArm.Deactivate();
                    break;
            }
            twoStateArm.WaitAll();
        }

        private void HandleArmException(ArmException? armException)
        {
            // A null argument does nothing and returns normally; every non-null value throws, so
            // callers continue only for non-arm exceptions.
            if (armException is not null)
            {
                switch (armException.ErrCode)
                {
                    // A communication timeout, motor cannot move, and force limit each get their
                    // own service code; every other arm error code becomes ModuleError.
                    case MotorErrorCode.CommunicationTimeout:
                        throw new ServiceResponseException(MotorErrorString.GetFriendlyErrorString(armException.ErrCode), ServiceResponseCode.MotorCommunicationTimeoutOrRebootedModule, armException);
                    case MotorErrorCode.MotorCannotMove:
                        throw new ServiceResponseException("Failed to move gripper to limit switch. Most likely because of bad teaching", ServiceResponseCode.RetrieveAutoCalibrationFailAlreadyGrippedMechanicallyTeachedPosition, armException);
                    case MotorErrorCode.MotorForceLimit:
                        throw new ServiceResponseException(MotorErrorString.GetFriendlyErrorString(armException.ErrCode), ServiceResponseCode.MotorForceLimit, armException);
                    default:
                        throw new ServiceResponseException(MotorErrorString.GetFriendlyErrorString(armException.ErrCode), ServiceResponseCode.ModuleError, armException);
                }              
            }
        }

        private void HandleHandMovingException(Exception ex)
        {
            // Always throws: arm exceptions leave through HandleArmException with a specific code,
            // and only other exception types reach the generic ModuleError below.
            HandleArmException(ex as ArmException);
            throw new ServiceResponseException("Error occurred when moving hand module", ServiceResponseCode.ModuleError, ex);
        }

        private bool IsSafeToHome()
        {
            // The clearance axis comes from settings, and that motor's own flag decides whether
            // homing may start.
            var homingAxisMotor = HandArm.Motors[_setting.HomeClearanceAxis];
            return homingAxisMotor.IsSafeToHome;
        }

        private void PlatePresenceSensorReadingChangedHandler(object? sender, bool e)
        {
            // Re-raises the reading with this module as the sender instead of the sensor.
            PlatePresenceSensorReadingChanged?.Invoke(this, e);
        }

        private void SensorErrorOccurred(object? sender, ServiceResponseCode code)
        {
            // A sensor error puts the whole module into fault with the sensor's code.
            SetFault(code);
        }

        /// <summary>
        /// Runs the escape sequence up to EscapeMaxAttempt times, checking the clearance after each
        /// run, and stops at the first clear result. For example, with a maximum of 3 and a path
        /// that clears after the second run, it returns true after two escapes. A maximum of 0 or
        /// less runs nothing and returns false.
        /// </summary>
        private bool TryEscapeAttempt()
        {
            bool success = false;
            for (int escapeAttempt = 0; escapeAttempt < _setting.EscapeMaxAttempt; escapeAttempt++)
            {
                // The logged attempt number starts at 0, so the last attempt shows as one less
                // than the maximum.
                _logger.LogInfo($@"Module, {Name}, attempt={escapeAttempt}/{_setting.EscapeMaxAttempt}");
                Escape();
                success = IsSafeToHome();
                if (success)
                {
                    break;
                }
            }
            _logger.LogInfo($@"Module, {Name}, attempt={(success ? "SUCCESS" : "FAIL")}");
            return success;
        }

        private bool CheckPlatePositionInModule(PlatePosition platePosition)
        {
            bool isPlateInModule;
            // For drawer positions only the given slot is checked; any other position asks its
            // module whether it holds a plate at all.
            if (platePosition is PlatePositionAtDrawer plateDrawer)
            {
                // The cast throws InvalidCastException when the module does not implement the
                // expected plate interface.
                IDrawerModuleWithPlate plateModule = (IDrawerModuleWithPlate)plateDrawer.Module!;
                isPlateInModule = plateModule.IsPlateExist(plateDrawer.DrawerSlot);
            }
            else
            {
                IModuleWithPlate plateModule = (IModuleWithPlate)platePosition.Module!;
                isPlateInModule = plateModule.HasPlate();
            }

            return isPlateInModule;
        }
    }
}
