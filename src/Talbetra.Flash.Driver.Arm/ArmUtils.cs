using Flash.Common.Coordinate;

namespace Talbetra.Flash.Driver.Arm;

public static class ArmUtils
{
    /// <summary>
    ///     The coordinate axis of an arm axis (the values are equal).
    /// </summary>
    public static Axis ToAxis(ArmAxes axis) => (Axis)axis;
}
