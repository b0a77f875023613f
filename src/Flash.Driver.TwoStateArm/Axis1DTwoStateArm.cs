using System.Linq;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Arm;

namespace Flash.Driver.TwoStateArm
{
    /// <summary>
    ///     An arm of one two-state actuator (drawer, gripper, roller).
    /// </summary>
    public class Axis1DTwoStateArm : TwoStateArmBase
    {
        public Axis1DTwoStateArm(ArmSetting setting, ICSWLogger logger) : base(setting, logger)
        {
        }

        public TwoStateArmActuator Actuator => TwoStateActuators.Values.First();
    }
}
