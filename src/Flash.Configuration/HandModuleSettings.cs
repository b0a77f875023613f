using Flash.Common.Configuration;
using Flash.Driver.Arm;
using Flash.Driver.Sensor;
using Talbetra.Flash.Driver.Arm;

namespace Flash.Configuration
{
    /// <summary>
    /// HandModuleSettings.json: the hand's devices (arm motors, gripper, plate and teaching sensors).
    /// </summary>
    public class HandModuleSettings : ConfigJson<HandModuleSettings>
    {
        public int ModuleID { get; set; }

        public LinearArmSetting ArmSetting { get; set; }

        public TwoStateArmSetting GripperSetting { get; set; }

        public SensorSetting PlateSensor { get; set; }

        public SensorSetting TeachingSensor { get; set; }
    }
}
