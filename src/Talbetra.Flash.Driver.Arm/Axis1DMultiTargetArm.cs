using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Motor;

namespace Talbetra.Flash.Driver.Arm;

/// <summary>
///     An arm of one axis that moves through waypoints.
/// </summary>
public class Axis1DMultiTargetArm : Axis1DArm
{
    public Axis1DMultiTargetArm(ArmSetting setting, ArmAxes axis, ICSWLogger logger) : base(setting, axis, logger)
    {
    }

    public ArmMotor Motor => Motors[Axis];

    /// <summary>
    ///     Moves through the waypoints one after the other and waits for the last.
    /// </summary>
    public void MoveWayPoints(params FlashMotorTarget[] targets)
    {
        _logger.LogInfo($"{this}, MoveWayPoints count={targets.Length}");
        Motor.MoveAbsolute(targets, true);
    }
}
