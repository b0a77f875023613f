namespace Talbetra.Flash.Driver.Motor;

/// <summary>
///     One target of a motor move: the position to reach and the velocity and acceleration to reach it with.
/// </summary>
public class MotorTarget
{
    public double Position { get; set; }

    public double Velocity { get; set; }

    public double Acceleration { get; set; }
}
