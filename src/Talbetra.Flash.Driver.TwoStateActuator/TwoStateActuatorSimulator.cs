using System;
using Flash.Driver.Arm;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Diagnostics;
using Talbetra.Flash.Driver.Motor;
using Talbetra.Flash.Driver.Motor.Simulation;
using Talbetra.Flash.Driver.Utility;

namespace Talbetra.Flash.Driver.TwoStateActuator;

/// <summary>
///     The two-state actuator of the simulated instrument (<see cref="TwoStateTypes.Simulation" />): a simulated
///     motor that goes to the limit switch of the requested state. <see cref="PressButton" /> and
///     <see cref="Push" /> stand for the drawer's HMI button and a manual push of the drawer. The hand's gripper
///     takes or leaves plates in the simulation file (<see cref="PlateSimulation.GripperMoved" />).
/// </summary>
public class TwoStateActuatorSimulator : ITwoStateActuator<bool>, ISimulatedDevice
{
    private readonly TsActuatorSetting _setting;
    private readonly MotorSimulator _motor;
    private readonly ICSWLogger _logger;

    public TwoStateActuatorSimulator(TsActuatorSetting setting, ICSWLogger logger)
    {
        _setting = setting;
        _logger = logger;
        _motor = new MotorSimulator(setting, logger);
        _motor.MotionStarted += () => MotionStarted?.Invoke();
        _motor.MotionStopped += () => MotionStopped?.Invoke();
        _motor.MotorStarted += sender => MotorStarted?.Invoke(this);
    }

    public event MotionEventHandler MotionStarted;
    public event MotionEventHandler MotionStopped;
    public event OneValueEventHandler<bool> ChangeStateRequested;
    public event VoidEventHandler MotorStarted;
    public event VoidEventHandler ToggleStateRequested;

    // the simulated actuator has no errors of its own
    public event OneValueHandler<MotorErrorCode> MotorErrorOccurred { add { } remove { } }

    public bool IsFullyActivated { get; private set; }

    public bool IsHomed => _motor.Homed;

    public bool IsMoving => _motor.IsMoving();

    public int ID => _motor.ID;

    public bool IsSimulatedDevice => true;

    public IMotor Motor => _motor;

    public override string ToString() => _motor.ToString();

    public void Initialize() => _motor.Initialize();

    public void Shutdown() => _motor.Shutdown();

    public void ClearFaults() => _motor.ClearFaults();

    public DiagnosticInfo GetDiagnosticInfo() => _motor.GetDiagnosticInfo();

    public int GetHardwareVersion() => _motor.GetHardwareVersion();

    public string GetSerialNumber() => _motor.GetSerialNumber();

    public Version GetVersion() => _motor.GetVersion();

    /// <summary>
    ///     Homes the motor and leaves the actuator deactivated.
    /// </summary>
    public void Home()
    {
        _motor.Home();
        SetValue(false);
    }

    public void Restart() => _motor.Restart();

    public void SetValue(bool activate, double activatedPosition, byte gripAttempts) => SetValue(activate);

    public void SetValue(bool activate, double velocity, double acceleration) => SetValue(activate);

    public void SetValue(bool activate)
    {
        _logger.LogInfo($"{this}, SetValue {(activate ? "activated" : "de-activated")} position");
        MoveToLimitSwitch(GetDirection(activate), double.NaN, double.NaN, true);
        // the hand's gripper (its motor is the TwoStateArmBase device, as HandModule reads its diagnostics)
        if (_setting.DeviceType == DeviceType.TwoStateArmBase)
        {
            PlateSimulation.GripperMoved(activate);
        }
    }

    /// <summary>
    ///     Moves to the upper (<paramref name="direction" /> true) or the lower limit switch.
    /// </summary>
    public void MoveToLimitSwitch(bool direction, double velocity, double acceleration, bool wait)
    {
        MoveAbsolute(direction ? _motor.MaxTravel : _motor.MinTravel, velocity, acceleration, wait);
        IsFullyActivated = direction == GetDirection(true);
    }

    public void MoveAbsolute(double position, double velocity, double acceleration, bool wait)
    {
        IsFullyActivated = false;
        _motor.MoveAbsolute(position, velocity, acceleration, wait);
    }

    public void Stop() => _motor.Stop();

    public void Wait() => _motor.Wait();

    public bool Wait(int timeout) => _motor.Wait(timeout);

    /// <summary>
    ///     The HMI button was pressed.
    /// </summary>
    public void PressButton()
    {
        _logger.LogInfo($"{this}, Received button press event");
        ToggleStateRequested?.Invoke(this);
    }

    /// <summary>
    ///     The drawer was pushed in by hand.
    /// </summary>
    public void Push()
    {
        _logger.LogInfo($"{this}, Received drawer manual push");
        ChangeStateRequested?.Invoke(this, false);
    }

    private bool GetDirection(bool activate) => _setting.ActivationPosition == "inverted" ? !activate : activate;
}
