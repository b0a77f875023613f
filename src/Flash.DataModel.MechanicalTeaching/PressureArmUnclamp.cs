/*
 * Position, velocity and acceleration used to unclamp the pressure arm.
 */
namespace Flash.DataModel.MechanicalTeaching;

public class PressureArmUnclamp
{
    public int Position { get; set; }

    public double Velocity { get; set; }

    public int Acceleration { get; set; }
}
