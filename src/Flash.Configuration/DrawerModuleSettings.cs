using System.Collections.Generic;
using Flash.Common.Configuration;
using Flash.Features.Business.HardwareStatistics.Abstractions.Models;
using Flash.Driver.Arm;
using Flash.Driver.Illuminator;
using Flash.Driver.Sensor;

namespace Flash.Configuration
{
    /// <summary>
    /// DrawerModuleSettings1.json (and 2): a drawer's actuator and, per slot, its LED and sensors.
    /// </summary>
    public class DrawerModuleSettings : ModuleConfigJson<DrawerModuleSettings>
    {
        public int ModuleID { get; set; }

        public TwoStateArmSetting ArmSetting { get; set; }

        public IDictionary<int, DrawerSlotSettings> SlotSettings { get; set; }

        /// <summary>
        /// Change of the time-of-flight distance (mm) that means a plate came or went.
        /// </summary>
        public double ToFThreshold { get; set; }

        public ErrorCounterStatistic HardwareStatistic { get; set; } = new ErrorCounterStatistic();
    }

    public class DrawerSlotSettings
    {
        public IlluminatorSetting HmiLed { get; set; }

        public SensorSetting PlateSensor { get; set; }

        public SensorSetting PlateSealingSensor { get; set; }

        /// <summary>
        /// The slot's error (a ServiceResponseCode; 0 when none); it is kept over a restart.
        /// </summary>
        public int LatchingError { get; set; }
    }
}
