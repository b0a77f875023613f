using Flash.Common.Configuration;
using Flash.DataModel.MechanicalTeaching;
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

        /// <summary>
        /// The saved roll calibration (press force and offset); none until a roll calibration is saved.
        /// </summary>
        public RollCalibrationSettings RollCalibration { get; set; }

        public PrimerRollerStatistic HardwareStatistic { get; set; } = new PrimerRollerStatistic();
    }
}
