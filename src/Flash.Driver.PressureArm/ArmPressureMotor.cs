/*
 * Wraps one pressure motor with its settings. Name, position and version queries pass through to
 * the motor, and the arm fills an unset velocity or acceleration from the settings.
 */
using System;
using Talbetra.Flash.Driver.PressureMotor;

namespace Flash.Driver.PressureArm
{
    /// <summary>
    ///     One axis of a pressure arm: the pressure motor with its settings.
    /// </summary>
    public class ArmPressureMotor
    {
        private readonly PressureMotorSetting _setting;

        public ArmPressureMotor(IPressureMotor baseMotor, PressureMotorSetting setting)
        {
            BaseMotor = baseMotor;
            _setting = setting;
        }

        public IPressureMotor BaseMotor { get; }

        public string Name => _setting.Name;

        public double Position => BaseMotor.Position;

        public Version GetVersion() => BaseMotor.GetVersion();

        public string GetSerialNumber() => BaseMotor.GetSerialNumber();

        public int GetHardwareVersion() => BaseMotor.GetHardwareVersion();

        /// <summary>
        /// NaN means not given and takes the setting's movement velocity; any other value, e.g. 20,
        /// passes as it is.
        /// </summary>
        internal double VelocityOrDefault(double velocity) => double.IsNaN(velocity) ? _setting.Movement.Velocity : velocity;

        internal double AccelerationOrDefault(double acceleration) =>
            double.IsNaN(acceleration) ? _setting.Movement.Acceleration : acceleration;
    }
}
