/*
 * Gathers the imager module's device settings into one module config, with its hardware statistic
 * created up front.
 */
using Flash.Common.Configuration;
using Flash.Features.Business.HardwareStatistics.Abstractions.Models;
using Flash.Driver.Illuminator;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Settings;
using Talbetra.Flash.Driver.Arm;

namespace Flash.Configuration
{
    /// <summary>
    /// ImagerModuleSettings.json: the imager's camera, filter wheels (X: LED, Y: camera) and light source.
    /// </summary>
    public class ImagerModuleSettings : ModuleConfigJson<ImagerModuleSettings>
    {
        public int ModuleID { get; set; }

        public CameraSettings CameraSetting { get; set; }

        public LinearArmSetting FilterArmSetting { get; set; }

        public IlluminatorSetting LightSourceSetting { get; set; }

        /// <summary>
        /// Created with the object, so unlike the device settings above it is not null on a fresh
        /// instance.
        /// </summary>
        public ImagerStatistic HardwareStatistic { get; set; } = new ImagerStatistic();
    }
}
