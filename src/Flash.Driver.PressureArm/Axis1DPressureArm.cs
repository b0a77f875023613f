/*
 * Drives a pressure arm whose motors sit in PressureMotors, keyed by axis; the constructor leaves
 * that dictionary empty. Initialize starts each motor and subscribes to its errors, and Shutdown
 * unsubscribes before shutting each motor down. Press and StopPress act on every motor, and moves
 * act on the one motor of the axis. The _pressing flag, set by Press and cleared by StopPress,
 * decides whether a motor error is raised as PressInterrupted or ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.Diagnostics;
using Talbetra.Flash.Driver.Motor;
using Talbetra.Flash.Driver.Utility;

namespace Flash.Driver.PressureArm
{
    /// <summary>
    ///     An arm of one pressure motor (the primer roller's press). A motor error while pressing is reported as
    ///     <see cref="PressInterrupted" />. The motor moves only relatively, so an absolute move is the distance
    ///     from where it is.
    /// </summary>
    public class Axis1DPressureArm : ISupportSequenceArm
    {
        private readonly ICSWLogger _logger;
        /// <summary>
        /// Volatile, so the error handler reads the latest value set by Press or StopPress.
        /// </summary>
        private volatile bool _pressing;

        public Axis1DPressureArm(ArmSetting setting, ICSWLogger logger)
        {
            Name = setting.Name;
            _logger = logger;
        }

        public event OneValueHandler<MotorErrorCode> PressInterrupted;

        public string Name { get; }

        public IDictionary<ArmAxes, ArmPressureMotor> PressureMotors { get; } = new Dictionary<ArmAxes, ArmPressureMotor>();

        /// <summary>
        /// The first motor in dictionary order; with no motor added, First throws.
        /// </summary>
        public ArmPressureMotor PressureMotor => PressureMotors.Values.First();

        public override string ToString() => $"{GetType().Name} {Name}";

        public void Initialize()
        {
            foreach (var motor in PressureMotors.Values)
            {
                motor.BaseMotor.Initialize();
                // Subscribes after the motor's Initialize returns; a second Initialize without
                // Shutdown subscribes the handler again.
                motor.BaseMotor.MotorErrorOccurred += OnMotorErrorOccurred;
            }
        }

        public void Shutdown()
        {
            foreach (var motor in PressureMotors.Values)
            {
                // Unsubscribing first keeps errors raised while shutting down from reaching the
                // handler.
                motor.BaseMotor.MotorErrorOccurred -= OnMotorErrorOccurred;
                motor.BaseMotor.Shutdown();
            }
        }

        public void ClearFaults()
        {
            foreach (var motor in PressureMotors.Values)
                motor.BaseMotor.ClearFaults();
        }

        public ArmDiagnosticInfo GetDiagnosticInfo()
        {
            return new ArmDiagnosticInfo
            {
                Identifier = Name,
                MotorDiagnostics = PressureMotors.Values.Select(m => m.BaseMotor.GetDiagnosticInfo()).OfType<MotorDiagnosticInfo>().ToList()
            };
        }

        public ArmAxes GetAxisByMotorName(string motorName)
        {
            foreach (var (axis, motor) in PressureMotors)
            {
                if (motor.Name == motorName)
                    return axis;
            }

            throw new ArgumentException($"{this} has no motor named '{motorName}'", nameof(motorName));
        }

        /// <summary>
        ///     Starts pressing with the force (newton) and keeps it until <see cref="StopPress" />.
        /// </summary>
        public void Press(int force)
        {
            _logger.LogInfo($"{this}, Press force={force}");
            // Set before the force moves start, so an error raised by them counts as an
            // interrupted press.
            _pressing = true;
            foreach (var motor in PressureMotors.Values)
                motor.BaseMotor.MoveForce(force, false);
        }

        public void StopPress()
        {
            _logger.LogInfo($"{this}, StopPress");
            // Cleared before stopping, so errors raised by the stop itself are ignored.
            _pressing = false;
            foreach (var motor in PressureMotors.Values)
                motor.BaseMotor.Stop();
        }

        public void Home(ArmAxes axis, bool wait)
        {
            PressureMotors[axis].BaseMotor.Home();
            if (wait)
                Wait(axis);
        }

        public void MoveAbsolute(ArmAxes axis, double position, double velocity = double.NaN,
            double acceleration = double.NaN, bool wait = true)
        {
            // The motor moves only relatively, so the target becomes a distance: at position 10, a
            // move to 25 is a move of 15.
            MoveUnconditionally(axis, position - PressureMotors[axis].Position, velocity, acceleration, wait);
        }

        public void MoveUnconditionally(ArmAxes axis, double distance, double velocity, double acceleration, bool waitToFinish)
        {
            _logger.LogInfo($"{this}, MoveUnconditionally axis={axis} distance={distance} vel={velocity} acc={acceleration}");
            var motor = PressureMotors[axis];
            motor.BaseMotor.MoveUnconditional(distance, motor.VelocityOrDefault(velocity), motor.AccelerationOrDefault(acceleration), false);
            if (waitToFinish)
                Wait(axis);
        }

        public void Stop(ArmAxes axis) => PressureMotors[axis].BaseMotor.Stop();

        public void Wait(ArmAxes axis) => PressureMotors[axis].BaseMotor.Wait();

        private void OnMotorErrorOccurred(MotorErrorCode error)
        {
            // Errors outside a press, e.g. during a move or homing, are dropped here without
            // logging.
            if (!_pressing)
                return;

            _logger.LogWarn($"{this}, press interrupted: {error}");
            PressInterrupted?.Invoke(error);
        }
    }
}
