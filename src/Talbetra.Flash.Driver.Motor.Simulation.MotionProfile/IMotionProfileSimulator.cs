namespace Talbetra.Flash.Driver.Motor.Simulation.MotionProfile;

public interface IMotionProfileSimulator
{
    /// <summary>
    /// Acceleration, Velocity and Position report simulated state and are read-only; only the Max
    /// limits can be set by callers.
    /// </summary>
    double Acceleration { get;  }
    double MaxAcceleration { get; set; }

    double Velocity { get;  }
    double MaxVelocity { get; set; }

    double Position { get;  }
    
    /// <summary>
    /// Reset sets the starting position, and Update advances the profile by elapsedMillis toward
    /// setPoint.
    /// </summary>
    bool IsFinished { get; }
    /// <summary>
    /// Reset internal state using given initial position.
    /// </summary>
    void Reset(double initialPosition);
    /// <summary>
    /// Update internal state based on given position.
    /// Default unit to determine elapse time is millisecond
    /// so the implementer need to convert it appropriately if needed.
    /// </summary>
    double Update(double setPoint, long elapsedMillis);
}
