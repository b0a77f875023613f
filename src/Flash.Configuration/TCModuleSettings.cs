using Flash.Common.Configuration;
using Flash.Features.Business.HardwareStatistics.Abstractions.Models;
using Flash.Driver.Sensor;
using Flash.Driver.ThermoController;
using Talbetra.Flash.Driver.Arm;

namespace Flash.Configuration
{
    /// <summary>
    /// TCModuleSettings1.json (and 2): a thermocycler's clamper, thermo controller and plate sensor.
    /// </summary>
    public class TCModuleSettings : ModuleConfigJson<TCModuleSettings>
    {
        public int ModuleID { get; set; }

        public LinearArmSetting ClamperSetting { get; set; }

        public ThermoControllerSetting CyclerSetting { get; set; }

        public SensorSetting PlateSensor { get; set; }

        public ThermocyclerStatistic HardwareStatistic { get; set; } = new ThermocyclerStatistic();

        /// <summary>
        /// Why the thermocycler was faulted, when it was.
        /// </summary>
        public string Reason { get; set; }
    }
}
