/*
 * Plain data types and enums for camera capture options, image-processing parameters and device
 * information, plus the contract for writing a frame to a file.
 */
namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;

/// <summary>
///     Rotation of a saved image.
/// </summary>
public enum RotationFlag
{
    /// <summary>
    /// The values count quarter turns clockwise: 1 is 90°, 2 is 180°, and 3 (270° clockwise) is the
    /// same as 90° counterclockwise.
    /// </summary>
    None = 0,
    Rotate90Clockwise = 1,
    Rotate180 = 2,
    Rotate90CounterClockwise = 3
}

public enum BinningMode
{
    Average,
    Sum
}

public enum TriggerMode
{
    Off,
    On
}

public enum SpinCameraParamDirection
{
    Min,
    Max,
    Default
}

/// <summary>
/// The binning shape ICamera.GetCaptureBinning returns, and the one CameraInfo carries.
/// </summary>
public class ImageBinning
{
    public uint BinningLevel { get; set; }

    public BinningMode BinningMode { get; set; }
}

/// <summary>
/// The binning shape CaptureSettings uses; the level and mode match ICamera.SetCaptureBinning's
/// arguments.
/// </summary>
public class Binning
{
    public uint Level { get; set; }

    public BinningMode Mode { get; set; }

    /// <summary>
    /// Example: Level 2 with Mode Sum prints as "2 (Sum)".
    /// </summary>
    public override string ToString() => $"{Level} ({Mode})";
}

public class BlackLevels
{
    public double AnalogBlackLevel { get; set; }

    public int AnalogBlackLevelRaw { get; set; }

    public double BlackLevel { get; set; }

    public double DigitalBlackLevel { get; set; }

    public int DigitalBlackLevelRaw { get; set; }
}

public class Sharpening
{
    public double SharpeningValue { get; set; }

    public double SharpeningThreshold { get; set; }

    public bool IsSharpeningAuto { get; set; }

    public bool IsSharpeningEnable { get; set; }
}

/// <summary>
/// What ICamera.GetCameraInformation returns: a snapshot that groups the black levels, binning and
/// sharpening with device identity and health readings.
/// </summary>
public class CameraInfo
{
    public double Gamma { get; set; }

    public BlackLevels BlackLevels { get; set; }

    public double DeviceTemperature { get; set; }

    public uint DeviceUptime { get; set; }

    public double PowerSupplyVoltage { get; set; }

    public ImageBinning Binning { get; set; }

    public Sharpening Sharpening { get; set; }

    public string DeviceSerialNumber { get; set; }

    public string DeviceVendorName { get; set; }

    public string DeviceFirmwareVersion { get; set; }

    public string SensorDescription { get; set; }

    public string DeviceModelName { get; set; }
}

/// <summary>
///     Writes a captured frame to an image file.
/// </summary>
public interface ICapturedFrameSaver
{
    /// <summary>
    /// Writes the frame to the file at path.
    /// </summary>
    void Save(IFrame frame, string path);
}
