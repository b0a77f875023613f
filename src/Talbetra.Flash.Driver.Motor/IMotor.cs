using System.Collections.Generic;

namespace Talbetra.Flash.Driver.Motor;

/// <summary>
/// Linear or rotational motor with travel limits, homing, and absolute, relative, rotational and
/// unconditional moves.
/// </summary>
public interface IMotor : IBasicDevice
{
    event MotionEventHandler HomeDone;
    event MotionEventHandler HomeStarted;
    event MotionEventHandler MotionStarted;
    event MotionEventHandler MotionStopped;
    event Utility.OneValueHandler<MotorErrorCode> MotorErrorOccurred;
    /// <summary>
    /// Axis3DArm forwards this value as the matching component of its own PositionChanged event.
    /// </summary>
    event PositionChangedEventHandler PositionChanged;
    /// <summary>
    /// Unlike the motion events, this handler receives a sender.
    /// </summary>
    event Utility.VoidEventHandler MotorStarted;

    /// <summary>
    ///     True if the motor has been homed. False otherwise.
    /// </summary>
    bool Homed { get; }

    /// <summary>
    ///     The maximum travel position of the motor. Specified in mm for linear motors, or degree for rotational axis.
    /// </summary>
    double MaxTravel { get; set; }

    /// <summary>
    ///     The minimum travel position of the motor. Specified in mm for linear motors, or degree for rotational axis.
    /// </summary>
    double MinTravel { get; set; }

    /// <summary>
    ///     Current motor's position
    /// </summary>
    double Position { get; }

    int ID { get; }

    /// <summary>
    ///     Initiates the homing procedure.
    /// </summary>
    void Home();

    /// <summary>
    ///     Initiates the homing procedure with specified velocity and acceleration or deceleration.
    /// </summary>
    void Home(double velocity, double acceleration);

    /// <summary>
    /// Fault flags are reset through ClearFaults inherited from IBasicDevice.
    /// </summary>
    bool IsFaulted();

    /// <summary>
    ///     Whether or not the motor is moving.
    /// </summary>
    bool IsMoving();
    
    /// <summary>
    /// Determine the safety of whether or not to perform Home operation at current position.
    /// The decision is made based on the estimation of distance from current position to home position, current velocity,
    /// and whether the estimated distance is less than current position offset.
    ///
    /// Note:
    /// 1) If motor has never been homed, this method will always return false.
    /// 2) After performing <see cref="Home"/> or <see cref="Home(double,double)"/> regardless whether the
    /// operation successes or not, motor considered as unhomed until it is homed manually.
    /// </summary>
    bool IsSafeToHome();

    /// <summary>
    ///     Moves the motor to the specified targets (position, velocity, and Acceleration)
    /// </summary>
    /// <param name="targets">
    ///     List of target motion parameters to pass to the motor. Typically there will be
    ///     2 targets specified: position and velocity.
    /// </param>
    void MoveAbsolute(IEnumerable<MotorTarget> targets, bool wait);

    /// <summary>
    /// Axis3DArm calls this with wait false and waits separately, so one motor's wait never blocks
    /// commanding another.
    /// </summary>
    void MoveAbsolute(double position, double velocity, double acceleration, bool wait);

    void MoveAbsolute(double position, double velocity, bool wait);

    /// <summary>
    ///     Similar with <see cref="MoveAbsolute(double, double, bool)" /> but with predefined values
    ///     of velocity and acceleration
    /// </summary>
    void MoveAbsolute(double position, bool wait);

    /// <summary>
    ///     Moves the motor to the specified distance relative to the current position.
    /// </summary>
    /// <exception cref="FlashDeviceException">
    ///     Target Distance greater than Maximum Travel and less than Minimum Travel
    /// </exception>
    void MoveRelative(double distance, double velocity, double acceleration, bool wait);

    /// <summary>
    /// These shorter overloads leave acceleration, or velocity and acceleration, to the
    /// implementation.
    /// </summary>
    void MoveRelative(double distance, double velocity, bool wait);

    void MoveRelative(double distance, bool wait);

    /// <summary>
    /// Moves the motor to the specified position.
    /// Uses the acceleration as deceleration.
    /// </summary>
    /// <exception cref="FlashDeviceException">
    ///     Target position greater than coordinate limit 255
    /// </exception>
    void MoveRotational(double position, double velocity, double acceleration, bool wait);

    /// <summary>
    /// Default implementation of MoveUnconditional
    /// Only executes a relative move
    /// Used for illuminator filter wheel only
    /// </summary>
    /// <exception cref="FlashDeviceException">
    ///     Target distance greater than coordinate limit 255
    /// </exception>
    void MoveUnconditional(double distance, double velocity, double acceleration, bool wait);

    /// <summary>
    ///     Restarts the communication bus
    /// </summary>
    void Restart();

    /// <summary>
    ///     Stops the motor.
    /// </summary>
    void Stop();

    /// <summary>
    ///     Waits for motor to finish its task.
    /// </summary>
    void Wait();

    /// <summary>
    ///     Waits for the motor to finish its movement or timeout
    /// </summary>
    /// <param name="timeOut">Timeout in millis</param>
    bool Wait(int timeOut);
}

/// <summary>
/// Takes no sender, unlike Utility.VoidEventHandler.
/// </summary>
public delegate void MotionEventHandler();

/// <summary>
/// Carries a single double and no sender.
/// </summary>
public delegate void PositionChangedEventHandler(double position);
