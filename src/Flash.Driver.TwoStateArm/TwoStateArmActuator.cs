/*
 * Wraps one two-state actuator of an arm together with its setting, so that a move can fill in
 * unset speeds from the setting and then reach a concrete actuator class that supports position or
 * limit-switch moves. Identity queries go straight to the wrapped actuator.
 */
using System;
using Flash.Driver.Arm;
using Flash.Driver.TwoStateActuator;
using Talbetra.Flash.Driver.TwoStateActuator;

namespace Flash.Driver.TwoStateArm
{
    /// <summary>
    ///     One axis of a two-state arm: the actuator with its settings.
    /// </summary>
    public class TwoStateArmActuator
    {
        /// <summary>
        /// Supplies the axis Name and the default velocity and acceleration used by MoveAbsolute.
        /// </summary>
        private readonly TsActuatorSetting _setting;

        public TwoStateArmActuator(ITwoStateActuator<bool> baseActuator, TsActuatorSetting setting)
        {
            BaseActuator = baseActuator;
            _setting = setting;
        }

        public ITwoStateActuator<bool> BaseActuator { get; }

        public string Name => _setting.Name;

        public Version GetVersion() => BaseActuator.GetVersion();

        public string GetSerialNumber() => BaseActuator.GetSerialNumber();

        public int GetHardwareVersion() => BaseActuator.GetHardwareVersion();

        public void MoveAbsolute(double position, double velocity, double acceleration, bool wait)
        {
            // NaN means "use the setting". With velocity NaN and a setting velocity of 50, the
            // actuator is sent 50. Any other value, including zero or a negative one, passes
            // through unchanged.
            velocity = double.IsNaN(velocity) ? _setting.Movement.Velocity : velocity;
            acceleration = double.IsNaN(acceleration) ? _setting.Movement.Acceleration : acceleration;
            switch (BaseActuator)
            {
                case TeldedexTwoStateActuator teldedex:
                    teldedex.MoveAbsolute(position, velocity, acceleration, wait);
                    break;
                case TwoStateActuatorSimulator simulator:
                    simulator.MoveAbsolute(position, velocity, acceleration, wait);
                    break;
                // Only the two concrete classes matched above accept position moves; any other
                // ITwoStateActuator implementation ends here.
                default:
                    throw new NotSupportedException($"{BaseActuator.GetType().Name} cannot move to a position");
            }
        }

        public void MoveToLimitSwitch(bool direction, double velocity, double acceleration, bool wait)
        {
            // Unlike MoveAbsolute, this method does not replace NaN: velocity and acceleration
            // reach the actuator exactly as given.
            switch (BaseActuator)
            {
                case TeldedexTwoStateActuator teldedex:
                    teldedex.MoveToLimitSwitch(direction, velocity, acceleration, wait);
                    break;
                case TwoStateActuatorSimulator simulator:
                    simulator.MoveToLimitSwitch(direction, velocity, acceleration, wait);
                    break;
                default:
                    throw new NotSupportedException($"{BaseActuator.GetType().Name} cannot move to a limit switch");
            }
        }
    }
}
