using Flash.Common.Configuration;
using Flash.Features.Business.HardwareStatistics.Abstractions.Models;
using Flash.Driver.Arm;
using Flash.Driver.PressureArm;
using Flash.Driver.Sensor;
using Talbetra.Flash.Driver.Arm;

namespace Flash.Configuration
{
    /// <summary>
    /// PrimerRollerModuleSettings.json: the fill arm (mandrel), the pressure arm (press), the roller and the plate
    /// sensor.
    /// </summary>
    public class PrimerRollerModuleSettings : ModuleConfigJson<PrimerRollerModuleSettings>
    {
        public int ModuleID { get; set; }

        public LinearArmSetting FillSetting { get; set; }

        public PressureArmSetting PressureSetting { get; set; }

        public TwoStateArmSetting RollerSetting { get; set; }

        public SensorSetting PlateSensor { get; set; }

        public PrimerRollerStatistic HardwareStatistic { get; set; } = new PrimerRollerStatistic();
    }
}
