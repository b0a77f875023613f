/*
 * Simulates a motor whose moves complete at once. Every move and homing passes through Go, which,
 * under a lock and on the calling thread, raises MotionStarted, stores the new position, reports
 * it to PlateSimulation, raises PositionChanged with the change in position and raises
 * MotionStopped. Absolute, relative, rotational and waypoint moves check the target against
 * MinTravel and MaxTravel first and throw a MotorException with LowerLimit or UpperLimit.
 * Unconditional moves and homing skip that check. Because moves take no time, Stop and Wait return
 * at once, and Reconfigure and Restart clear Homed.
 */
using System;
using System.Collections.Generic;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Diagnostics;
using Talbetra.Flash.Driver.Utility;

namespace Talbetra.Flash.Driver.Motor.Simulation;

/// <summary>
///     The motor of the simulated instrument (<see cref="MotorTypes.Simulation" />): it homes to 0, reaches a target
///     at once and refuses a target outside its travel limits, raising the events a motor raises.
/// </summary>
public class MotorSimulator : IMotor, IReconfigurableDevice<MotorSetting>, ISimulatedDevice
{
    /// <summary>
    /// These labels go into MotorStatus when the position is at or beyond a travel limit.
    /// </summary>
    private const string LOWER_LIMIT_SWITCH = "LOWER_LIMIT_SWITCH_ACTIVATED";
    private const string UPPER_LIMIT_SWITCH = "UPPER_LIMIT_SWITCH_ACTIVATED";

    private readonly object _sync = new();
    private readonly ICSWLogger _logger;
    private MotorSetting _setting;

    public MotorSimulator(MotorSetting setting, ICSWLogger logger)
    {
        _setting = setting;
        _logger = logger;
        // The limits are copied from the setting. Their setters let them change later, and
        // Reconfigure copies them again.
        MinTravel = setting.MinTravel;
        MaxTravel = setting.MaxTravel;
    }

    public event MotionEventHandler HomeDone;
    public event MotionEventHandler HomeStarted;
    public event MotionEventHandler MotionStarted;
    public event MotionEventHandler MotionStopped;
    // the simulated motor has no errors of its own: it refuses a bad target at once
    public event OneValueHandler<MotorErrorCode> MotorErrorOccurred { add { } remove { } }
    public event PositionChangedEventHandler PositionChanged;
    public event VoidEventHandler MotorStarted;

    public bool Homed { get; private set; }

    public double MaxTravel { get; set; }

    public double MinTravel { get; set; }

    public double Position { get; private set; }

    public int ID => (int)_setting.DeviceType;

    public bool IsSimulatedDevice => true;

    public override string ToString() => $"{nameof(MotorSimulator)} {_setting.Name}";

    public void Initialize()
    {
        MotorStarted?.Invoke(this);
    }

    public void Shutdown()
    {
    }

    public void ClearFaults()
    {
    }

    public DiagnosticInfo GetDiagnosticInfo()
    {
        // With limits 0 and 100, a position of 0 reports the lower switch, 100 the upper switch
        // and 50 IDLE. After homing to 0 with MinTravel 0, the status therefore reads the lower
        // switch.
        string status = Position <= MinTravel ? LOWER_LIMIT_SWITCH : Position >= MaxTravel ? UPPER_LIMIT_SWITCH : "IDLE";
        // HomeFlagPosition and HomePosition stay at 0. The after-home positions are NaN until the
        // motor has been homed.
        return new MotorDiagnosticInfo
        {
            Identifier = _setting.DeviceType.ToString(),
            HomeStatus = Homed ? "HOMED" : "NOT_HOMED",
            PositionAfterHome = Homed ? 0 : double.NaN,
            EncoderPositionAfterHome = Homed ? 0 : double.NaN,
            MotorStatus = status,
            MotorError = "0",
            BoardTemperatureInfo = "simulated",
            ExternalPowerInfo = "simulated"
        };
    }

    public int GetHardwareVersion() => 0;

    public string GetSerialNumber() => $"SIM-{_setting.DeviceType}";

    public Version GetVersion() => new(0, 0);

    public MotorSetting GetSetting() => _setting;

    public void Reconfigure(MotorSetting setting)
    {
        _setting = setting;
        MinTravel = setting.MinTravel;
        MaxTravel = setting.MaxTravel;
        // A new setting marks the motor as not homed but keeps its current position.
        Homed = false;
    }

    public void Home()
    {
        Home(_setting.Movement.HomeVelocity, _setting.Movement.HomeAcceleration);
    }

    public void Home(double velocity, double acceleration)
    {
        HomeStarted?.Invoke();
        // Homing goes straight to 0 without the travel-limit check.
        Go(0);
        Homed = true;
        HomeDone?.Invoke();
    }

    public bool IsFaulted() => false;

    public bool IsMoving() => false;

    public bool IsSafeToHome() => true;

    public void MoveAbsolute(IEnumerable<MotorTarget> targets, bool wait)
    {
        foreach (var target in targets)
        {
            // The waypoints are checked and reached one by one. A waypoint outside the limits
            // throws after the earlier ones have already been reached.
            MoveAbsolute(target.Position, target.Velocity, target.Acceleration, wait);
        }
    }

    public void MoveAbsolute(double position, double velocity, double acceleration, bool wait)
    {
        CheckTravelLimits(position);
        Go(position);
    }

    public void MoveAbsolute(double position, double velocity, bool wait)
    {
        MoveAbsolute(position, velocity, _setting.Movement.Acceleration, wait);
    }

    public void MoveAbsolute(double position, bool wait)
    {
        MoveAbsolute(position, _setting.Movement.Velocity, _setting.Movement.Acceleration, wait);
    }

    public void MoveRelative(double distance, double velocity, double acceleration, bool wait)
    {
        // Relative moves become absolute ones from the current position, so the limits apply to
        // the result. From 90, a distance of 20 with MaxTravel 100 targets 110 and throws
        // UpperLimit.
        MoveAbsolute(Position + distance, velocity, acceleration, wait);
    }

    public void MoveRelative(double distance, double velocity, bool wait)
    {
        MoveAbsolute(Position + distance, velocity, wait);
    }

    public void MoveRelative(double distance, bool wait)
    {
        MoveAbsolute(Position + distance, wait);
    }

    public void MoveRotational(double position, double velocity, double acceleration, bool wait)
    {
        // Rotational moves are treated as absolute, with the same limit check and no wrap-around.
        MoveAbsolute(position, velocity, acceleration, wait);
    }

    public void MoveUnconditional(double distance, double velocity, double acceleration, bool wait)
    {
        // There is no limit check here. From 90, a distance of 20 moves the motor to 110 even with
        // MaxTravel 100.
        Go(Position + distance);
    }

    public void Restart()
    {
        Homed = false;
        MotorStarted?.Invoke(this);
    }

    public void Stop()
    {
    }

    public void Wait()
    {
    }

    public bool Wait(int timeOut) => true;

    private void CheckTravelLimits(double position)
    {
        if (position < MinTravel || position > MaxTravel)
        {
            // The error code names the side that was crossed: below MinTravel gives LowerLimit,
            // above MaxTravel gives UpperLimit.
            var code = position < MinTravel ? MotorErrorCode.LowerLimit : MotorErrorCode.UpperLimit;
            _logger.LogWarn($"{this}, target {position} outside the travel limits [{MinTravel}, {MaxTravel}]");
            throw new MotorException($"{this}: target {position} is outside the travel limits [{MinTravel}, {MaxTravel}]", code);
        }
    }

    private void Go(double position)
    {
        // The lock keeps the change computation and the position update of concurrent moves from
        // interleaving. The event handlers run inside it, on the caller's thread.
        lock (_sync)
        {
            MotionStarted?.Invoke();
            // The change is taken before Position is overwritten. A move from 10 to 25 raises
            // PositionChanged with 15.
            double change = position - Position;
            Position = position;
            // The plate simulation receives the new absolute position together with this motor's
            // device type.
            PlateSimulation.MotorMoved(_setting.DeviceType, position);
            PositionChanged?.Invoke(change);
            MotionStopped?.Invoke();
        }
    }
}
