/*
 * Velocity and integer force settings for a roller.
 */
namespace Flash.DataModel.Microplate;

public sealed class Roller
{
    public double Velocity { get; set; }

    public int Force { get; set; }
}
