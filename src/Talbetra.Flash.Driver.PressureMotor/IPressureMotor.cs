namespace Talbetra.Flash.Driver.PressureMotor;

/// <summary>
/// Unlike IMotor, this has no travel limits or absolute moves; motion is by target force or by
/// unconditional relative distance.
/// </summary>
public interface IPressureMotor: IBasicDevice
{
    event Motor.MotionEventHandler HomeDone;
    event Motor.MotionEventHandler HomeStarted;
    event Motor.MotionEventHandler MotionStarted;
    event Motor.MotionEventHandler MotionStopped;
    event Utility.OneValueHandler<Motor.MotorErrorCode> MotorErrorOccurred;
    /// <summary>
    /// Receives a sender, unlike the motion events above.
    /// </summary>
    event Utility.VoidEventHandler MotorStarted;
    
    /// <summary>
    /// True if the motor has been homed. False otherwise.
    /// </summary>
    bool Homed { get; }
    /// <summary>
    /// Current motor's position
    /// </summary>
    double Position { get; }
    
    int ID { get; }
    /// <summary>
    /// Initiates the homing procedure.
    /// </summary>
    void Home();
    
    /// <summary>
    /// Whether or not the motor is moving.
    /// </summary>
    bool IsMoving();
    
    /// <summary>
    /// Move the pressure motor until the force feedback sensor reaches the target force
    /// as given in newton.
    /// </summary>
    /// <param name="forceInNewton">target force in newton</param>
    /// <param name="wait">Whether or not to wait until the motor has finished its movement</param>
    /// <exception cref="FlashDeviceException">
    /// When the force feedback sensing device has reported an error. Or when the target is
    /// not reached. Or a generic exception.
    /// </exception>
    void MoveForce(int forceInNewton, bool wait);
    
    /// <summary>
    /// Same signature as IMotor.MoveUnconditional.
    /// </summary>
    void MoveUnconditional(double distance, double velocity, double acceleration, bool wait);
    
    void Restart();
    /// <summary>
    /// Stops the pressure motor.
    /// </summary>
    void Stop();
    /// <summary>
    /// Waits for the motor to finish its movement or timeout
    /// </summary>
    /// <param name="timeout">Timeout in millis</param>
    bool Wait(int timeout = -1);
}
