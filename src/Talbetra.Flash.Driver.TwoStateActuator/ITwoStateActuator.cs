using Talbetra.Flash.Driver.Motor;
using Talbetra.Flash.Driver.Utility;

namespace Talbetra.Flash.Driver.TwoStateActuator;

/// <summary>
/// Device with two states of type TActuatorValue, such as a pin or clamp picking or dropping a
/// plate.
/// </summary>
public interface ITwoStateActuator<TActuatorValue> : IBasicDevice
{
    event MotionEventHandler MotionStarted;
    event MotionEventHandler MotionStopped;
    /// <summary>
    /// Unlike ToggleStateRequested, this event carries the requested value.
    /// </summary>
    event OneValueEventHandler<TActuatorValue> ChangeStateRequested;
    event OneValueHandler<MotorErrorCode> MotorErrorOccurred;
    event VoidEventHandler MotorStarted;
    event VoidEventHandler ToggleStateRequested;

    /// <summary>
    ///     Return true if pin/clamp is fully activated.
    /// </summary>
    bool IsFullyActivated { get; }
    
    /// <summary>
    /// Homed means the pin or clamp is not picking any plate.
    /// </summary>
    bool IsHomed { get; }
    
    /// <summary>
    ///     Returns true/false whether or not the driver is performing motion.
    /// </summary>
    bool IsMoving { get; }

    
    int ID { get; }

    /// <summary>
    ///     Home position is defined as pin/clamp not picking any plate
    /// </summary>
    void Home();

    /// <summary>
    ///     Restart communication to the device
    /// </summary>
    void Restart();

    /// <summary>
    ///     Pick or drop a plate
    /// </summary>
    void SetValue(TActuatorValue activate, double activatedPosition, byte gripAttempts);

    /// <summary>
    /// Overload without motion parameters; the other overloads add activated position and grip
    /// attempts, or velocity and acceleration.
    /// </summary>
    void SetValue(TActuatorValue activate);

    /// <summary>
    ///     Using the given value, operates the driver using the given velocity and acceleration.
    ///     Call this method to perform motion with custom velocity and acceleration.
    /// </summary>
    void SetValue(TActuatorValue state, double velocity, double acceleration);

    /// <summary>
    ///     Stops the motion.
    /// </summary>
    void Stop();

    /// <summary>
    ///     Waits for motion to complete.
    /// </summary>
    void Wait();

    /// <summary>
    ///     Waits for the motion to complete or time out;
    /// </summary>
    /// <param name="timeout">Timeout in millis</param>
    bool Wait(int timeout);
}
