namespace Talbetra.Flash.Driver.Motor;

/// <summary>
///     A waypoint of a velocity profile (the fill arm moves through them one after the other).
/// </summary>
public class FlashMotorTarget : MotorTarget
{
    public override string ToString()
    {
        return $"pos={Position} vel={Velocity} acc={Acceleration}";
    }
}
