using System.Collections.Generic;
using Flash.Common.Configuration;
using Flash.DataModel.Profile;

namespace Flash.Configuration
{
    /// <summary>
    /// ImagingSettings.json: where each optical filter stands on the imager's LED (X) and camera (Y) filter wheels.
    /// </summary>
    public class ImagingSettings : ConfigJson<ImagingSettings>
    {
        public ChannelSetting ChannelSetting { get; set; }

        /// <summary>
        /// The camera's exposure (ms) when none is asked for.
        /// </summary>
        public double ExposureDuration { get; set; }

        /// <summary>
        /// The autofocus offset (µm) of each camera filter.
        /// </summary>
        public IDictionary<OpticalFilter, double> AfCompensations { get; set; }

        /// <summary>
        /// Binning and rotation of the imaging captures.
        /// </summary>
        public Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Settings.CaptureSettings CaptureSetting { get; set; }

        /// <summary>
        /// How long (ms) the hand is let settle after a move before a capture.
        /// </summary>
        public int MovementFullStopDelayMs { get; set; }

        public Flash.Features.LowLevel.AutoFocus.Abstractions.Settings.AFSettings AFSettings { get; set; }

        /// <summary>
        /// The relative light source power (0..1) of each LED filter for imaging.
        /// </summary>
        public IDictionary<OpticalFilter, double> RelativeLedPowers { get; set; }

        /// <summary>
        /// The hand position (mm) at which the camera sees the plate's origin (its imaging offsets are from there).
        /// </summary>
        public Flash.Common.Coordinate.Position3D ImagingOrigin { get; set; }
    }

    public class ChannelSetting
    {
        public IDictionary<OpticalFilter, double> LedChannelPositions { get; set; }

        public IDictionary<OpticalFilter, double> CamChannelPositions { get; set; }
    }

    /// <summary>
    /// The filters of the LED and of the camera wheels used together.
    /// </summary>
    public class OpticalFilterPair
    {
        public OpticalFilter Led { get; set; }

        public OpticalFilter Camera { get; set; }
    }
}
