/*
 * Wraps one motor as a two-state actuator whose states are activated (true) and deactivated
 * (false). Most members forward to the motor while holding a shared lock. The SetValue overloads
 * turn the requested state into a limit-switch move: a validated move toward configured target
 * positions when the setting has a ValidatedMoveSetting, otherwise a plain limit-switch move.
 * Motor events are re-raised, and the motion-stopped event turns the last commanded state into the
 * IsFullyActivated and IsFullyDeactivated flags. For the two drawer devices, instrument button
 * events become toggle and change-state requests.
 */
using System;
using System.Threading;
using Talbetra.Flash.Common.Logger;
using Flash.Driver.Arm;
using Flash.Driver.Motor;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Talbetra.Flash.Driver;
using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.Diagnostics;
using Talbetra.Flash.Driver.Motor;
using Talbetra.Flash.Driver.TwoStateActuator;
using Talbetra.Flash.Driver.Utility;
using IMotor = Talbetra.Flash.Driver.Motor.IMotor;

namespace Flash.Driver.TwoStateActuator
{
    public class TeldedexTwoStateActuator : ITwoStateActuator<bool>
    {
        public event MotionEventHandler MotionStarted;
        public event MotionEventHandler MotionStopped;
        public event OneValueEventHandler<bool> ChangeStateRequested;
        public event OneValueHandler<MotorErrorCode> MotorErrorOccurred;
        public event VoidEventHandler MotorStarted;
        public event VoidEventHandler ToggleStateRequested;

        /// <summary>
        /// Serializes the motor commands and property reads made through this wrapper; ToString,
        /// GetDiagnosticInfo, Wait and the event handlers call the motor or set state without it.
        /// </summary>
        private readonly object _syncRoot = new();
        private readonly ICSWLogger _logger;
        /// <summary>
        /// Bit index into a button-pressed event's button ID that marks a press; see
        /// OnInstrumentFunctionButtonPressed.
        /// </summary>
        private readonly int _eventPressFlag;
        /// <summary>
        /// Bit index for a manual push, checked only for events from this motor's own device.
        /// </summary>
        private readonly int _eventPushFlag;
        /// <summary>
        /// Must be "standard" or "inverted"; any other value makes GetFlag throw, and so every
        /// SetValue call fails.
        /// </summary>
        private readonly string _activationPosition;
        /// <summary>
        /// Same two accepted values as the activation position, checked in GetFlag on each move.
        /// </summary>
        private readonly string _velocityFlag;
        private readonly TsActuatorSetting _setting;
        private readonly TeldedexMotor _motor;
        /// <summary>
        /// State asked for by the last SetValue call; read when motion stops to set the fully
        /// activated or deactivated flag.
        /// </summary>
        private bool _lastSetValueCommandArg;
        private readonly ICacheService _cacheService;

        public TeldedexTwoStateActuator(TsActuatorSetting setting, InstrumentInterface.InstrumentFunction instrumentFunction,
            TeldedexMotor motor, ICacheService cacheService, ICSWLogger logger)
        {
            _motor = motor;
            _logger = logger;
            _cacheService = cacheService;
            _setting = setting;
            _activationPosition = setting.ActivationPosition;

            _eventPushFlag = setting.HmiPushEventFlag;
            _eventPressFlag = setting.HmiPressEventFlag;
            _velocityFlag = setting.ActivationVelocityFlag;

            // The button handler is attached only for the two drawer devices, so other actuators
            // never raise ToggleStateRequested or ChangeStateRequested.
            if (_motor.DeviceID == InstrumentInterface.eDevice.CRAWLER_FrontDrawer ||
                _motor.DeviceID == InstrumentInterface.eDevice.CRAWLER_BackDrawer)
            {
                instrumentFunction.OnButtonPressed += OnInstrumentFunctionButtonPressed;
            }

            // Motor events are forwarded so subscribers need not reach the motor; the
            // motion-stopped handler also updates the state flags.
            _motor.MotionStarted += OnMotorMotionStarted;
            _motor.MotorStarted += OnMotorStarted;
            _motor.MotorErrorOccurred += OnMotorErrorOccurred;
            _motor.MotionStopped += OnMotorMotionStopped;
        }

        /// <summary>
        /// Both are false from a SetValue call until the motor reports that motion stopped, after
        /// which exactly one of them is true.
        /// </summary>
        public bool IsFullyActivated { get; private set; }
        public bool IsFullyDeactivated { get; private set; }

        public IMotor Motor => _motor;

        /// <summary>
        /// Read from the cached hand module settings on every access, from the gripper's X axis
        /// validated move setting; it is the activated target when no position is passed in.
        /// </summary>
        public double ActivatedPosition => _cacheService.GetHandModuleSettings().GripperSetting.AxisSetting[ArmAxes.X].ValidatedMoveSetting.ActivatedPosition;

        public bool IsHomed
        {
            get
            {
                lock (_syncRoot)
                {
                    return _motor.Homed;
                }
            }
        }

        public bool IsMoving
        {
            get
            {
                lock (_syncRoot)
                {
                    return _motor.IsMoving();
                }
            }
        }

        public int ID
        {
            get
            {
                lock (_syncRoot)
                {
                    return _motor.ID;
                }
            }
        }

        public sealed override string ToString()
        {
            return _motor.ToString();
        }

        public void ClearFaults()
        {
            lock (_syncRoot)
            {
                _motor.ClearFaults();
            }
        }

        public DiagnosticInfo GetDiagnosticInfo()
        {
            return _motor.GetDiagnosticInfo();
        }

        public int GetHardwareVersion()
        {
            lock (_syncRoot)
            {
                return _motor.GetHardwareVersion();
            }
        }

        public string GetSerialNumber()
        {
            lock (_syncRoot)
            {
                return _motor.GetSerialNumber();
            }
        }

        public Version GetVersion()
        {
            lock (_syncRoot)
            {
                return _motor.GetVersion();
            }
        }

        public void Home()
        {
            lock (_syncRoot)
            {
                _motor.Home();
            }
        }

        public void Initialize()
        {
            lock (_syncRoot)
            {
                _motor.Initialize();
            }
        }

        public void MoveAbsolute(double position, double velocity, double acceleration, bool wait)
        {
            lock (_syncRoot)
            {
                _motor.MoveAbsolute(position, velocity, acceleration, wait);
            }
        }

        public void MoveToLimitSwitch(bool direction, double velocity, double acceleration, bool wait)
        {
            lock (_syncRoot)
            {
                _motor.MoveToLimitSwitch(direction, velocity, acceleration, wait);
            }
        }

        public void Restart()
        {
            lock (_syncRoot)
            {
                _motor.Restart();
            }
        }

        public void SetValue(bool activate, double activatedPosition, byte gripAttempts)
        {
            MoveMotorToLimitSwitch(activate, activatedPosition, gripAttempts);
        }

        public void SetValue(bool activate)
        {
            MoveMotorToLimitSwitch(activate);
        }

        public void SetValue(bool activate, double velocity, double acceleration)
        {
            // Both checks run before the lock, so a bad argument throws without moving the motor
            // or clearing the state flags.
            if (velocity <= 0d)
            {
                throw new ArgumentException("velocity cannot be zero or negative", nameof(velocity));
            }

            if (acceleration <= 0d)
            {
                throw new ArgumentException("acceleration cannot be zero or negative", nameof(acceleration));
            }

            lock (_syncRoot)
            {
                _logger.LogInfo(
                    $"{GetType().Name}, {ToString()}, SetValue REQ arg={(activate ? "activated position" : "de-activated position)")} vel={velocity} acc={acceleration}");

                GetFlag(activate, out bool direction, out bool invertVelocity);

                // With a validated setting, the target is the configured activated or deactivated
                // position and its IterationToError count. Without one, the velocity's sign
                // carries the inversion: velocity 5 with invertVelocity true moves at -5.
                if (_setting.ValidatedMoveSetting != null)
                {
                    _motor.MoveToLimitSwitchValidated(activate
                            ? _setting.ValidatedMoveSetting.ActivatedPosition
                            : _setting.ValidatedMoveSetting.DeactivatedPosition, direction, velocity, acceleration,
                        _setting.ValidatedMoveSetting.IterationToError, false);
                }
                else
                {
                    _motor.MoveToLimitSwitch(direction, invertVelocity ? -velocity : velocity, acceleration, false);
                }

                // Stored so OnMotorMotionStopped knows which state was commanded; clearing both
                // flags marks the actuator as in transit.
                _lastSetValueCommandArg = activate;
                IsFullyActivated = false;
                IsFullyDeactivated = false;
            }
        }

        public void Shutdown()
        {
            lock (_syncRoot)
            {
                _motor.Shutdown();
            }
        }

        public void Stop()
        {
            lock (_syncRoot)
            {
                _motor.Stop();
            }
        }

        public void Wait()
        {
            // Timeout.Infinite means the wait has no time limit.
            Wait(Timeout.Infinite);
        }

        /// <summary>
        /// Takes no lock, so a caller blocked here does not keep Stop or other commands from
        /// entering.
        /// </summary>
        public bool Wait(int timeout)
        {
            return _motor.Wait(timeout);
        }

        /// <summary>
        /// Used by the two SetValue overloads that take no velocity; the single-argument overload
        /// leaves both optional values null, so the configured ones apply.
        /// </summary>
        private void MoveMotorToLimitSwitch(bool activate, double? activatedPosition = null, byte? gripAttempts = null)
        {
            lock (_syncRoot)
            {
                GetFlag(activate, out bool direction, out bool invertVelocity);

                if (_setting.ValidatedMoveSetting != null)
                {
                    // A passed gripAttempts replaces the configured count, for example 3 instead
                    // of the setting's value; null falls back to IterationToError.
                    byte iterationToError = gripAttempts ?? _setting.ValidatedMoveSetting.IterationToError;
                    _logger.LogInfo(
                        $"{GetType().Name}, {ToString()}, " +
                        $"SetValue REQ arg={(activate ? $"activated position [activatedPosition: {activatedPosition ?? ActivatedPosition}]" : $"de-activated position [deactivatedPosition: {_setting.ValidatedMoveSetting.DeactivatedPosition}]")} " +
                        $"iterationToError={iterationToError}");

                    // Deactivation always targets the configured deactivated position;
                    // activatedPosition matters only when activating.
                    _motor.MoveToLimitSwitchValidated(
                        activate ? (activatedPosition ?? ActivatedPosition) : _setting.ValidatedMoveSetting.DeactivatedPosition,
                        direction, iterationToError, true);
                }
                else
                {
                    _logger.LogInfo(
                        $"{GetType().Name}, {ToString()}, " +
                        $"SetValue REQ arg={(activate ? "activated position" : "de-activated position)")}");

                    // Here the inversion goes to the motor as a flag instead of a signed velocity.
                    _motor.MoveToLimitSwitch(direction, invertVelocity, true);
                }

                _lastSetValueCommandArg = activate;
                IsFullyActivated = false;
                IsFullyDeactivated = false;
            }
        }

        /// <summary>
        /// Turns the requested state into a limit-switch direction and a velocity inversion.
        /// Example: activation position "inverted" with velocity flag "standard" and activate true
        /// gives direction false and invertVelocity false; activate false gives true and true.
        /// </summary>
        private void GetFlag(bool activate, out bool direction, out bool invertVelocity)
        {
            direction = _activationPosition switch
            {
                "standard" => activate,
                "inverted" => !activate,
                _ => throw new ArgumentOutOfRangeException("unknown activation position: " + _activationPosition)
            };

            switch (_velocityFlag)
            {
                case "standard":
                    invertVelocity = !activate;
                    break;
                case "inverted":
                    invertVelocity = activate;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("unknown velocity flag: " + _velocityFlag);
            }
        }

        private void OnInstrumentFunctionButtonPressed(InstrumentInterface.ButtonPressedData data)
        {
            if (data.deviceID == _motor.DeviceID)
            {
                _logger.LogInfoForLogAnalyzer($"TeldedexInstrument, OnButtonPressed EVT dev={data.deviceID} button={data.buttonID}");
            }

            // The press bit is tested before the device filter, so a press reported for any device
            // raises ToggleStateRequested here. Example: with _eventPressFlag 2 the mask is 4, and
            // button ID 6 (binary 110) matches.
            if (((int)data.buttonID & (1 << _eventPressFlag)) != 0)
            {
                _logger.LogInfo(
                    $"{GetType().Name}, {ToString()}, Received button press event, drawer={_motor.DeviceID}");

                ToggleStateRequested?.Invoke(this);
            }

            // From here on, only events for this actuator's own device are handled.
            if (data.deviceID != _motor.DeviceID)
            {
                return;
            }

            if (((int)data.buttonID & (1 << _eventPushFlag)) != 0)
            {
                _logger.LogInfo(
                    $"{GetType().Name}, {ToString()}, Received drawer manual push, drawer={_motor.DeviceID}");

                // A manual push always requests state false.
                ChangeStateRequested?.Invoke(this, false);
            }
        }

        private void OnMotorErrorOccurred(MotorErrorCode value)
        {
            MotorErrorOccurred?.Invoke(value);
        }

        private void OnMotorMotionStarted()
        {
            MotionStarted?.Invoke();
        }

        private void OnMotorMotionStopped()
        {
            // The flags come from the last commanded state, not from a position reading; if motion
            // stops before any SetValue, the default false makes IsFullyDeactivated true.
            IsFullyActivated = _lastSetValueCommandArg;
            IsFullyDeactivated = !IsFullyActivated;

            _logger.LogInfo(
                $"{GetType().Name}, {ToString()}, actuator has stopped moving, " +
                $"position: {(_lastSetValueCommandArg ? "activated" : "de-activated")}");

            MotionStopped?.Invoke();
        }

        private void OnMotorStarted(object sender)
        {
            MotorStarted?.Invoke(sender);
        }
    }
}
