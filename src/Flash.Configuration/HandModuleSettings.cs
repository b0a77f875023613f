using Flash.Common.Configuration;
using Flash.Features.Business.HardwareStatistics.Abstractions.Models;
using Flash.Driver.Arm;
using Flash.Driver.Sensor;
using Talbetra.Flash.Driver.Arm;

namespace Flash.Configuration
{
    /// <summary>
    /// HandModuleSettings.json: the hand's devices (arm motors, gripper, plate and teaching sensors).
    /// </summary>
    public class HandModuleSettings : ModuleConfigJson<HandModuleSettings>
    {
        public int ModuleID { get; set; }

        public LinearArmSetting ArmSetting { get; set; }

        public TwoStateArmSetting GripperSetting { get; set; }

        public SensorSetting PlateSensor { get; set; }

        public SensorSetting TeachingSensor { get; set; }

        /// <summary>
        /// The axis whose motor tells whether the hand can home from where it is.
        /// </summary>
        public ArmAxes HomeClearanceAxis { get; set; }

        /// <summary>
        /// How many times the hand runs its escape sequence to clear the homing path.
        /// </summary>
        public int EscapeMaxAttempt { get; set; }

        public ErrorCounterStatistic HardwareStatistic { get; set; } = new ErrorCounterStatistic();
    }
}
