using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;

namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Settings;

/// <summary>
///     How the camera captures a frame: binning, rotation, and for a capture of its own (autofocus) exposure (ms),
///     gain and relative light source power.
/// </summary>
public class CaptureSettings
{
    public Binning Binning { get; set; }

    public RotationFlag RotationFlag { get; set; }

    public double ExposureTime { get; set; }

    public double Gain { get; set; }

    public double IlluminationPower { get; set; }
}
