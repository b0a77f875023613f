/*
 * Wraps one motor of an arm together with its MotorSetting. Every command goes through Run, which
 * rethrows a MotorException as an ArmException that carries the motor's error code and this axis's
 * name. Moves replace a NaN velocity or acceleration with the setting's Movement values.
 * PositionChanged passes on the motor's event. Reconfigure replaces the setting, and Name, the
 * defaults and the unit mapper read the current setting on each use.
 */
using System;
using System.Collections.Generic;
using Talbetra.Flash.Driver.Diagnostics;
using Talbetra.Flash.Driver.Motor;
using Talbetra.Flash.Driver.Motor.PositionMapper;
using Talbetra.Flash.Driver.Utility;

namespace Talbetra.Flash.Driver.Arm;

/// <summary>
///     One axis of an arm: the motor with its settings. A failure of the motor comes out as an
///     <see cref="ArmException" />; a velocity or acceleration of NaN means the motor's own.
/// </summary>
public class ArmMotor
{
    private readonly IMotor _motor;
    /// <summary>
    /// Reconfigure replaces this setting, which is why it is not readonly.
    /// </summary>
    private MotorSetting _setting;

    public ArmMotor(IMotor motor, MotorSetting setting)
    {
        _motor = motor;
        _setting = setting;
        // The handler is attached once, here. It re-raises to whoever is subscribed at the moment
        // the event fires, and does nothing when no one is subscribed.
        _motor.PositionChanged += position => PositionChanged?.Invoke(position);
    }

    public event OneValueHandler<double> PositionChanged;

    public string Name => _setting.Name;

    public double Position => _motor.Position;

    /// <summary>
    ///     Position in motor steps.
    /// </summary>
    public double PositionN => Mapper.PositionToNative(_motor.Position);

    public bool IsSafeToHome => _motor.IsSafeToHome();

    /// <summary>
    /// A new mapper is built on every read from the current UnitPerStep, so it follows Reconfigure.
    /// With UnitPerStep 0.01 and Position 2.5, PositionN is 250.
    /// </summary>
    private IMotorUnitMapper Mapper => new MotorUnitMapper(_setting.PositionMapper.UnitPerStep);

    public override string ToString() => _motor.ToString();

    public MotorSetting GetSetting() => _setting;

    public void Reconfigure(MotorSetting setting)
    {
        // A motor that cannot be reconfigured keeps its old setting, while this wrapper switches
        // to the new one for the name, defaults and mapping.
        if (_motor is IReconfigurableDevice<MotorSetting> reconfigurable)
        {
            reconfigurable.Reconfigure(setting);
        }

        _setting = setting;
    }

    /// <summary>
    ///     The distance in motor steps.
    /// </summary>
    public double GetNativeDistance(double distance) => Mapper.DistanceToNative(distance);

    /// <summary>
    /// The limits come from the motor itself, not from the setting held here.
    /// </summary>
    public void GetTravelLimits(out double minTravel, out double maxTravel)
    {
        minTravel = _motor.MinTravel;
        maxTravel = _motor.MaxTravel;
    }

    public Version GetVersion() => _motor.GetVersion();

    public string GetSerialNumber() => _motor.GetSerialNumber();

    public int GetHardwareVersion() => _motor.GetHardwareVersion();

    /// <summary>
    /// The direct cast throws InvalidCastException when the motor returns a DiagnosticInfo that is
    /// not a MotorDiagnosticInfo.
    /// </summary>
    public MotorDiagnosticInfo GetDiagnosticInfo() => (MotorDiagnosticInfo)_motor.GetDiagnosticInfo();

    public void Initialize() => Run(_motor.Initialize);

    public void Shutdown() => Run(_motor.Shutdown);

    public void ClearFaults() => Run(_motor.ClearFaults);

    public void Home() => Run(_motor.Home);

    public void Wait() => Run(_motor.Wait);

    public void StopMotor() => Run(_motor.Stop);

    public void MoveAbsolute(double position, double velocity, double acceleration, bool wait)
    {
        // Only NaN is replaced. With Movement.Velocity 20, a velocity of NaN sends 20 to the
        // motor, while a velocity of 0 is sent as 0.
        Run(() => _motor.MoveAbsolute(position, VelocityOrDefault(velocity), AccelerationOrDefault(acceleration), wait));
    }

    public void MoveAbsolute(IEnumerable<MotorTarget> targets, bool wait)
    {
        // The waypoints go to the motor unchanged, so NaN inside them is not replaced with the
        // setting's values.
        Run(() => _motor.MoveAbsolute(targets, wait));
    }

    public void MoveRotational(double position, double velocity, double acceleration, bool wait)
    {
        Run(() => _motor.MoveRotational(position, VelocityOrDefault(velocity), AccelerationOrDefault(acceleration), wait));
    }

    public void MoveUnconditional(double distance, double velocity, double acceleration, bool wait)
    {
        Run(() => _motor.MoveUnconditional(distance, VelocityOrDefault(velocity), AccelerationOrDefault(acceleration), wait));
    }

    private double VelocityOrDefault(double velocity) => double.IsNaN(velocity) ? _setting.Movement.Velocity : velocity;

    private double AccelerationOrDefault(double acceleration) =>
        double.IsNaN(acceleration) ? _setting.Movement.Acceleration : acceleration;

    /// <summary>
    /// Only a MotorException is translated, to the text "Name: message" with the motor's error code
    /// and the original as inner exception. Any other exception passes through unchanged.
    /// </summary>
    private void Run(Action action)
    {
        try
        {
            action();
        }
        catch (MotorException e)
        {
            throw new ArmException($"{Name}: {e.Message}", e.ErrorCode, e);
        }
    }
}
