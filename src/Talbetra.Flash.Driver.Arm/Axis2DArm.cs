using Talbetra.Flash.Common.Logger;

namespace Talbetra.Flash.Driver.Arm;

/// <summary>
///     An arm of two axes, X and Y.
/// </summary>
public class Axis2DArm : ArmBase
{
    public Axis2DArm(ArmSetting setting, ICSWLogger logger) : base(setting, logger)
    {
    }
}
