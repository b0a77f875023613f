/*
 * Simulates the pressure motor by wrapping a MotorSimulator built from the pressure setting and
 * passing every call on to it. The inner simulator's events are re-raised from this object, so
 * subscribers never need to see the inner motor. Home and relative moves drive the inner motor,
 * while a force command only logs success. Motor errors are never raised.
 */
using System;
using Flash.Driver.PressureArm;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Diagnostics;
using Talbetra.Flash.Driver.Motor;
using Talbetra.Flash.Driver.Motor.Simulation;
using Talbetra.Flash.Driver.Utility;

namespace Talbetra.Flash.Driver.PressureMotor;

/// <summary>
///     The pressure motor of the simulated instrument (<see cref="PressureMotorTypes.Simulation" />): it reaches a
///     force at once and moves relatively like the simulated motor.
/// </summary>
public class PressureMotorSimulator : IPressureMotor, ISimulatedDevice
{
    private readonly MotorSimulator _motor;
    private readonly ICSWLogger _logger;

    public PressureMotorSimulator(PressureMotorSetting setting, ICSWLogger logger)
    {
        _logger = logger;
        _motor = new MotorSimulator(setting, logger);
        _motor.HomeStarted += () => HomeStarted?.Invoke();
        _motor.HomeDone += () => HomeDone?.Invoke();
        _motor.MotionStarted += () => MotionStarted?.Invoke();
        _motor.MotionStopped += () => MotionStopped?.Invoke();
        // The sender is replaced with this wrapper, so MotorStarted handlers receive the pressure
        // motor and not the inner simulator.
        _motor.MotorStarted += sender => MotorStarted?.Invoke(this);
    }

    public event MotionEventHandler HomeDone;
    public event MotionEventHandler HomeStarted;
    public event MotionEventHandler MotionStarted;
    public event MotionEventHandler MotionStopped;
    public event VoidEventHandler MotorStarted;

    // the simulated press always reaches its force
    public event OneValueHandler<MotorErrorCode> MotorErrorOccurred { add { } remove { } }

    public bool Homed => _motor.Homed;

    public double Position => _motor.Position;

    public int ID => _motor.ID;

    public bool IsSimulatedDevice => true;

    public override string ToString() => _motor.ToString();

    public void Initialize() => _motor.Initialize();

    public void Shutdown() => _motor.Shutdown();

    public void ClearFaults() => _motor.ClearFaults();

    public DiagnosticInfo GetDiagnosticInfo() => _motor.GetDiagnosticInfo();

    public int GetHardwareVersion() => _motor.GetHardwareVersion();

    public string GetSerialNumber() => _motor.GetSerialNumber();

    public Version GetVersion() => _motor.GetVersion();

    public void Home() => _motor.Home();

    public bool IsMoving() => _motor.IsMoving();

    /// <summary>
    /// The force command ignores wait and never touches the inner motor, so Position and IsMoving
    /// are left as they were.
    /// </summary>
    public void MoveForce(int forceInNewton, bool wait)
    {
        _logger.LogInfo($"{this}, MoveForce force={forceInNewton}N reached");
    }

    /// <summary>
    /// Together with Home, this is the only command that actually moves the simulated motor and
    /// changes Position.
    /// </summary>
    public void MoveUnconditional(double distance, double velocity, double acceleration, bool wait) =>
        _motor.MoveUnconditional(distance, velocity, acceleration, wait);

    public void Restart() => _motor.Restart();

    public void Stop() => _motor.Stop();

    public bool Wait(int timeout = -1) => _motor.Wait(timeout);
}
