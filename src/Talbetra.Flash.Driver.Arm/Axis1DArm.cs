/*
 * Drives an arm with one axis, kept in Axis. MoveAbsolute logs the request, starts the move on the
 * given axis without waiting and, by default, waits for it. A NaN velocity or acceleration leaves
 * the motor's own setting in force.
 */
using Talbetra.Flash.Common.Logger;

namespace Talbetra.Flash.Driver.Arm;

/// <summary>
///     An arm of one axis.
/// </summary>
public class Axis1DArm : ArmBase, ISupportSequenceArm
{
    public Axis1DArm(ArmSetting setting, ArmAxes axis, ICSWLogger logger) : base(setting, logger)
    {
        Axis = axis;
    }

    public ArmAxes Axis { get; }

    public void MoveAbsolute(ArmAxes axis, double position, double velocity = double.NaN,
        double acceleration = double.NaN, bool wait = true)
    {
        _logger.LogInfo($"{this}, MoveAbsolute axis={axis} pos={position} vel={velocity} acc={acceleration}");
        Motors[axis].MoveAbsolute(position, velocity, acceleration, false);
        if (wait)
            Wait(axis);
    }

    public void Stop(ArmAxes axis) => Motors[axis].StopMotor();
}
