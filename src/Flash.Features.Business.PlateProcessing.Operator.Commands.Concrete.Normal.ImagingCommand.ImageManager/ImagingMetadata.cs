/*
 * Collects per-image acquisition data from several sources and turns it into the key/value pairs
 * written as PNG text metadata. Each Set or Read method fills one group of values: light power
 * from the imager module, gripper coordinates, sector and well position, the filter choice and its
 * set times, values from the captured frame, and camera device details. ToReadOnlyDictionary then
 * formats everything as strings. It dereferences BlackLevels and Binning, so the camera info must
 * be read before it is called. Sharpening is written both by the frame method and by the camera
 * info method, so whichever runs last wins.
 */
using Flash.Common.Configuration.InstrumentSettings;
using Flash.Common.Coordinate;
using Flash.DataModel.Microplate;
using Flash.DataModel.Profile;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;
using Flash.Module.Imager;
using Flash.Utils.Application;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ImagingCommand.ImageManager;
public class ImagingMetadata
{
    /// <summary>
    /// This namespace is prepended to every non-standard key; Title, Software and Source are left
    /// without it.
    /// </summary>
    private const string PREFIX = "com.ralsatra.qiacuity.";
    /// <summary>
    /// T and Z are copied as literal characters and no time zone conversion happens here, so the
    /// stored DateTime is printed as it is and must already be UTC for the Z to be correct.
    /// </summary>
    private const string DATE_FORMAT = "yyyy-MM-ddTHH:mm:ss.fffZ";

    public double GripperPositionZAxis { get; private set; }
    public double GripperPositionXAxis { get; private set; }
    public double GripperPositionYAxis { get; private set; }
    /// <summary>
    /// Private because it only decides whether the filter names are emitted; it is never written
    /// out itself.
    /// </summary>
    private bool IsReferenceChannel { get; set; }
    public string? FilterName { get; private set; }
    public string? EmissionFilter { get; private set; }
    public DateTime EmissionFilterSetTimeUtc { get; private set; }
    public string? ExcitationFilter { get; private set; }
    public DateTime ExcitationFilterSetTimeUtc { get; private set; }
    public DateTime ImageCapturingStartTimeUtc { get; private set; }
    public DateTime ImageCapturingEndTimeUtc { get; private set; }
    public int ImagingSectorRow { get; private set; }
    public int ImagingSectorColumn { get; private set; }
    public int ImagingWellRow { get; private set; }
    public int ImagingWellColumn { get; private set; }
    public string ImagingSubwell { get; private set; }
    public double Gain { get; private set; }
    /// <summary>
    /// Stays 0 until ReadValuesFromCameraInfo runs; only a NaN from the camera suppresses the Gamma
    /// key.
    /// </summary>
    public double Gamma { get; private set; }
    public double IlluminationPower { get; private set; }
    public double ExposureTime { get; private set; }

    public ImageBinning Binning { get; private set; }
    public BlackLevels? BlackLevels { get; private set; }
    public Sharpening? Sharpening { get; private set; }

    public string? DeviceSerialNumber { get; private set; }
    public string? DeviceVendorName { get; private set; }
    public string? DeviceFirmwareVersion { get; private set; }
    public string? SensorDescription { get; private set; }
    public string? DeviceModelName { get; private set; }
    public double DeviceTemperature { get; private set; }
    public uint DeviceUptime { get; private set; }
    public double PowerSupplyVoltage { get; private set; }

    public void SetValuesFromImagerModule(IImagerModule imagerModule)
    {
        // Only the illumination power comes from the module; it is written under the LedPower key.
        IlluminationPower = imagerModule.GetLightSourcePowerInAmperes();
    }

    public void SetGripperPosition(double x, double y, double z)
    {
        GripperPositionXAxis = x;
        GripperPositionYAxis = y;
        GripperPositionZAxis = z;
    }

    /// <summary>
    /// Converts zero-based indices to one-based: sector X maps to row and Y maps to column, so X=0
    /// and Y=2 give sector 1,3. The well row and column get the same +1.
    /// </summary>
    public void SetImagingSector(DrawingPoint imagingSector, MicroplatePos platePosition, string imagingSubwellSymbol)
    {
        ImagingSectorRow = imagingSector.X + 1;
        ImagingSectorColumn = imagingSector.Y + 1;
        ImagingWellColumn = platePosition.WellCol + 1;
        ImagingWellRow = platePosition.WellRow + 1;
        ImagingSubwell = imagingSubwellSymbol;
    }

    public void SetFiltersData(ImagingChannel imagingChannel, DateTime excitationFilterSetTime, DateTime emissionFilterSetTime)
    {
        IsReferenceChannel = imagingChannel.IsReferenceChannel;
        // Filter enum names are upper-cased for the metadata, while the channel name is kept
        // unchanged as FilterName.
        ExcitationFilter = imagingChannel.LedFilter.ToString().ToUpper();
        ExcitationFilterSetTimeUtc = excitationFilterSetTime;
        EmissionFilter = imagingChannel.CameraFilter.ToString().ToUpper();
        EmissionFilterSetTimeUtc = emissionFilterSetTime;
        FilterName = imagingChannel.Name;
    }

    public void SetValuesFromCapturedImage(IFrame capturedImage)
    {
        Gain = capturedImage.Gain;
        // The frame's shutter value is in microseconds and is stored unchanged as the exposure
        // time.
        ExposureTime = capturedImage.ShutterInMicroseconds;
        BlackLevels = capturedImage.BlackLevels;
        Sharpening = capturedImage.Sharpening;
        ImageCapturingStartTimeUtc = capturedImage.ImageCapturingStartTimeUtc;
        ImageCapturingEndTimeUtc = capturedImage.ImageCapturingEndTimeUtc;
    }

    public ReadOnlyDictionary<string, string> ToReadOnlyDictionary(InstrumentSettingsJson instrumentSettings)
    {
        var metadata = new Dictionary<string, string>();

        // The subwell part is left out of the title when none is set; row 2, column 5, subwell A
        // and channel Ch1 give Row 2 Column 5 Subwell A Ch1.
        metadata.Add("Title", string.IsNullOrEmpty(ImagingSubwell)
            ? $"Row {ImagingWellRow} Column {ImagingWellColumn} {FilterName}"
            : $"Row {ImagingWellRow} Column {ImagingWellColumn} Subwell {ImagingSubwell} {FilterName}");

        metadata.Add("Software", $"QIAcuity CSW {AssemblyUtil.GetVersion()}");
        // Version and Type are joined with no space between them, followed by a space and the
        // serial number.
        metadata.Add("Source", $"{instrumentSettings.Version}{instrumentSettings.Type} {instrumentSettings.SerialNumber}");
        // Coordinates are joined as x,y,z and the sector as row,column.
        metadata.Add($"{PREFIX}GripperPosition", $"{GripperPositionXAxis},{GripperPositionYAxis},{GripperPositionZAxis}");
        metadata.Add($"{PREFIX}ImagingSector", $"{ImagingSectorRow},{ImagingSectorColumn}");

        // Reference channels leave out the filter names but still record both filter set times.
        if (!IsReferenceChannel)
        {
            metadata.Add($"{PREFIX}EmissionFilter", EmissionFilter);
        }

        metadata.Add($"{PREFIX}EmissionFilterSetTime", EmissionFilterSetTimeUtc.ToString(DATE_FORMAT));

        if (!IsReferenceChannel)
        {
            metadata.Add($"{PREFIX}ExcitationFilter", ExcitationFilter);
        }

        metadata.Add($"{PREFIX}ExcitationFilterSetTime", ExcitationFilterSetTimeUtc.ToString(DATE_FORMAT));

        // Numbers use the invariant culture, so the decimal separator is a point on every machine
        // locale.
        metadata.Add($"{PREFIX}LedPower", IlluminationPower.ToString(CultureInfo.InvariantCulture));
        metadata.Add($"{PREFIX}ImageCapturingStartTime", ImageCapturingStartTimeUtc.ToString(DATE_FORMAT));
        metadata.Add($"{PREFIX}ImageCapturingEndTime", ImageCapturingEndTimeUtc.ToString(DATE_FORMAT));
        metadata.Add($"{PREFIX}Gain", Gain.ToString(CultureInfo.InvariantCulture));
        metadata.Add($"{PREFIX}ExposureTime", ExposureTime.ToString(CultureInfo.InvariantCulture));

        if (!double.IsNaN(Gamma))
        {
            metadata.Add($"{PREFIX}Gamma", Gamma.ToString(CultureInfo.InvariantCulture));
        }

        // Binning and BlackLevels are read without a null check, so ReadValuesFromCameraInfo must
        // have supplied them.
        metadata.Add($"{PREFIX}BinningMode", Binning.BinningMode.ToString());
        metadata.Add($"{PREFIX}BinningLevel", Binning.BinningLevel.ToString(CultureInfo.InvariantCulture));

        metadata.Add($"{PREFIX}BlackLevel", BlackLevels.BlackLevel.ToString(CultureInfo.InvariantCulture));
        metadata.Add($"{PREFIX}AnalogBlackLevelRaw", BlackLevels.AnalogBlackLevelRaw.ToString(CultureInfo.InvariantCulture));
        metadata.Add($"{PREFIX}DigitalBlackLevelRaw", BlackLevels.DigitalBlackLevelRaw.ToString(CultureInfo.InvariantCulture));
        metadata.Add($"{PREFIX}AnalogBlackLevel", BlackLevels.AnalogBlackLevel.ToString(CultureInfo.InvariantCulture));
        metadata.Add($"{PREFIX}DigitalBlackLevel", BlackLevels.DigitalBlackLevel.ToString(CultureInfo.InvariantCulture));

        // The whole sharpening group is skipped when no sharpening data was supplied, and its
        // value and threshold are each skipped when they are NaN.
        if (Sharpening != null)
        {
            metadata.Add($"{PREFIX}SharpeningEnable", Sharpening.IsSharpeningEnable.ToString(CultureInfo.InvariantCulture));
            metadata.Add($"{PREFIX}SharpeningAuto", Sharpening.IsSharpeningAuto.ToString(CultureInfo.InvariantCulture));
            if (!double.IsNaN(Sharpening.SharpeningValue))
            {
                metadata.Add($"{PREFIX}Sharpening", Sharpening.SharpeningValue.ToString(CultureInfo.InvariantCulture));
            }

            if (!double.IsNaN(Sharpening.SharpeningThreshold))
            {
                metadata.Add($"{PREFIX}SharpeningThreshold", Sharpening.SharpeningThreshold.ToString(CultureInfo.InvariantCulture));
            }
        }

        // Device strings may be null; Dictionary accepts null values, so these keys are still
        // written.
        metadata.Add($"{PREFIX}DeviceSerialNumber", DeviceSerialNumber);
        metadata.Add($"{PREFIX}DeviceFirmwareVersion", DeviceFirmwareVersion);
        metadata.Add($"{PREFIX}SensorDescription", SensorDescription);
        metadata.Add($"{PREFIX}DeviceModelName", DeviceModelName);
        metadata.Add($"{PREFIX}DeviceVendorName", DeviceVendorName);
        metadata.Add($"{PREFIX}DeviceTemperature", DeviceTemperature.ToString(CultureInfo.InvariantCulture));
        metadata.Add($"{PREFIX}DeviceUptime", DeviceUptime.ToString(CultureInfo.InvariantCulture));
        metadata.Add($"{PREFIX}PowerSupplyVoltage", PowerSupplyVoltage.ToString(CultureInfo.InvariantCulture));

        // Every key is distinct, so Add never throws for a duplicate, and the wrapper exposes the
        // dictionary as read-only without copying it.
        return new ReadOnlyDictionary<string, string>(metadata);
    }

    public void ReadValuesFromCameraInfo(CameraInfo cameraInfo)
    {
        Gamma = cameraInfo.Gamma;
        Binning = cameraInfo.Binning;
        BlackLevels = cameraInfo.BlackLevels;
        Sharpening = cameraInfo.Sharpening;
        DeviceSerialNumber = cameraInfo.DeviceSerialNumber;
        DeviceFirmwareVersion = cameraInfo.DeviceFirmwareVersion;
        SensorDescription = cameraInfo.SensorDescription;
        DeviceModelName = cameraInfo.DeviceModelName;
        DeviceVendorName = cameraInfo.DeviceVendorName;
        DeviceTemperature = cameraInfo.DeviceTemperature;
        DeviceUptime = cameraInfo.DeviceUptime;
        PowerSupplyVoltage = cameraInfo.PowerSupplyVoltage;
    }
}
