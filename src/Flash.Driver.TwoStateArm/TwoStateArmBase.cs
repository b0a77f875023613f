/*
 * Drives a set of two-state actuators, keyed by axis, as one arm. Group commands such as activate,
 * stop, clear faults and wait loop over every actuator in dictionary order, while axis commands
 * look up a single entry. The dictionary is filled from outside before Initialize runs. Initialize
 * starts each actuator and subscribes to its change and toggle requests, which are re-raised as
 * the arm's own events. Shutdown removes those subscriptions before shutting each actuator down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.Diagnostics;
using Talbetra.Flash.Driver.Motor;
using Talbetra.Flash.Driver.Utility;

namespace Flash.Driver.TwoStateArm
{
    /// <summary>
    ///     An arm of two-state actuators, one per axis; the arm builder puts them in <see cref="TwoStateActuators" />.
    ///     It passes on the drawer button and push requests of its actuators.
    /// </summary>
    public abstract class TwoStateArmBase : ISupportSequenceArm
    {
        protected readonly ICSWLogger _logger;

        protected TwoStateArmBase(ArmSetting setting, ICSWLogger logger)
        {
            Name = setting.Name;
            _logger = logger;
        }

        public event OneValueHandler<bool> ChangeStateRequested;

        public event VoidEventHandler ToggleStateRequested;

        public string Name { get; }

        /// <summary>
        /// An axis missing here makes every per-axis method throw KeyNotFoundException. An empty
        /// dictionary makes the group methods do nothing.
        /// </summary>
        public IDictionary<ArmAxes, TwoStateArmActuator> TwoStateActuators { get; } =
            new Dictionary<ArmAxes, TwoStateArmActuator>();

        private IEnumerable<TwoStateArmActuator> Actuators => TwoStateActuators.Values;

        public override string ToString() => $"{GetType().Name} {Name}";

        public virtual void Initialize()
        {
            foreach (var actuator in Actuators)
            {
                actuator.BaseActuator.Initialize();
                // Each call adds one subscription per actuator, so a second Initialize without
                // Shutdown makes each device request raise the arm's event twice.
                actuator.BaseActuator.ChangeStateRequested += OnChangeStateRequested;
                actuator.BaseActuator.ToggleStateRequested += OnToggleStateRequested;
            }
        }

        public virtual void Shutdown()
        {
            foreach (var actuator in Actuators)
            {
                // Handlers are removed before the device shuts down, so no request raised during
                // its shutdown reaches the arm's subscribers.
                actuator.BaseActuator.ChangeStateRequested -= OnChangeStateRequested;
                actuator.BaseActuator.ToggleStateRequested -= OnToggleStateRequested;
                actuator.BaseActuator.Shutdown();
            }
        }

        public void ClearFaults()
        {
            foreach (var actuator in Actuators)
                actuator.BaseActuator.ClearFaults();
        }

        public ArmDiagnosticInfo GetDiagnosticInfo()
        {
            // OfType keeps only results that are MotorDiagnosticInfo and drops nulls. For example,
            // three actuators of which one returns null give a list of two.
            return new ArmDiagnosticInfo
            {
                Identifier = Name,
                MotorDiagnostics = Actuators.Select(a => a.BaseActuator.GetDiagnosticInfo()).OfType<MotorDiagnosticInfo>().ToList()
            };
        }

        public ArmAxes GetAxisByMotorName(string motorName)
        {
            // The first actuator whose setting name matches exactly (ordinal, case-sensitive)
            // wins. With no match, the call throws instead of returning a default axis.
            foreach (var (axis, actuator) in TwoStateActuators)
            {
                if (actuator.Name == motorName)
                    return axis;
            }

            throw new ArgumentException($"{this} has no actuator named '{motorName}'", nameof(motorName));
        }

        public void Activate() => SetValue(true);

        public void Activate(double activatedPosition, byte gripAttempts)
        {
            _logger.LogInfo($"{this}, Activate position={activatedPosition} attempts={gripAttempts}");
            // This overload sends the same target position and number of grip attempts to every
            // actuator.
            foreach (var actuator in Actuators)
                actuator.BaseActuator.SetValue(true, activatedPosition, gripAttempts);
        }

        public void Activate(double velocity, double acceleration) => SetValue(true, velocity, acceleration);

        public void Deactivate() => SetValue(false);

        public void Deactivate(double velocity, double acceleration) => SetValue(false, velocity, acceleration);

        public void Home()
        {
            // Each axis is homed with wait set to true, so the next axis starts only after the
            // previous one has finished homing.
            foreach (var axis in TwoStateActuators.Keys)
                Home(axis, true);
        }

        public void Home(ArmAxes axis, bool wait)
        {
            _logger.LogInfo($"{this}, Home axis={axis}");
            TwoStateActuators[axis].BaseActuator.Home();
            if (wait)
                Wait(axis);
        }

        /// <summary>
        /// All over an empty set is true and Any over an empty set is false, so an arm with no
        /// actuators reads as homed and idle.
        /// </summary>
        public bool IsHomed() => Actuators.All(a => a.BaseActuator.IsHomed);

        public bool IsMoving() => Actuators.Any(a => a.BaseActuator.IsMoving);

        /// <summary>
        /// NaN defaults are resolved to the configured velocity and acceleration inside
        /// TwoStateArmActuator.MoveAbsolute, so they appear in the log here as NaN.
        /// </summary>
        public void MoveAbsolute(ArmAxes axis, double position, double velocity = double.NaN,
            double acceleration = double.NaN, bool wait = true)
        {
            _logger.LogInfo($"{this}, MoveAbsolute axis={axis} pos={position} vel={velocity} acc={acceleration}");
            TwoStateActuators[axis].MoveAbsolute(position, velocity, acceleration, wait);
        }

        /// <summary>
        ///     Moves the axis to its upper (<paramref name="direction" /> true) or lower limit switch.
        /// </summary>
        public void MoveToLimitSwitch(ArmAxes axis, bool direction, double velocity, double acceleration, bool wait)
        {
            _logger.LogInfo($"{this}, MoveToLimitSwitch axis={axis} direction={direction} vel={velocity} acc={acceleration}");
            TwoStateActuators[axis].MoveToLimitSwitch(direction, velocity, acceleration, wait);
        }

        public void Stop()
        {
            foreach (var actuator in Actuators)
                actuator.BaseActuator.Stop();
        }

        public void Stop(ArmAxes axis) => TwoStateActuators[axis].BaseActuator.Stop();

        public void Wait(ArmAxes axis) => TwoStateActuators[axis].BaseActuator.Wait();

        public void WaitAll()
        {
            // Waits on each actuator in turn, so the call returns only after the slowest one has
            // finished.
            foreach (var actuator in Actuators)
                actuator.BaseActuator.Wait();
        }

        private void SetValue(bool activate)
        {
            _logger.LogInfo($"{this}, {(activate ? "Activate" : "Deactivate")}");
            foreach (var actuator in Actuators)
                actuator.BaseActuator.SetValue(activate);
        }

        private void SetValue(bool activate, double velocity, double acceleration)
        {
            _logger.LogInfo($"{this}, {(activate ? "Activate" : "Deactivate")} vel={velocity} acc={acceleration}");
            foreach (var actuator in Actuators)
                actuator.BaseActuator.SetValue(activate, velocity, acceleration);
        }

        /// <summary>
        /// The sender is dropped and only the requested state is passed on, whereas the toggle
        /// handler below passes the actuator on as the sender.
        /// </summary>
        private void OnChangeStateRequested(object sender, bool value) => ChangeStateRequested?.Invoke(value);

        private void OnToggleStateRequested(object sender) => ToggleStateRequested?.Invoke(sender);
    }
}
