using Flash.Configuration;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Settings;

namespace Flash.Features.LowLevel.AutoFocus.Abstractions.Settings
{
    /// <summary>
    /// The autofocus settings of ImagingSettings.json: the filters it looks through, how it captures and how it searches.
    /// </summary>
    public class AFSettings
    {
        public OpticalFilterPair AFChannel { get; set; }

        public AFCaptureSetting AFCapture { get; set; }

        public AFSearchSetting AFSearch { get; set; }
    }

    public class AFCaptureSetting : CaptureSettings
    {
        /// <summary>
        /// Keep the autofocus frames (Storage/{SaveDirectory}, format SaveFormat) with their focus scores.
        /// </summary>
        public bool SaveToDisk { get; set; }

        public string SaveDirectory { get; set; }

        public string SaveFormat { get; set; }
    }

    public class AFSearchSetting
    {
        public ProgressiveSearchSettings ProgressiveSearch { get; set; }

        public SearchInRangeSettings SearchInRange { get; set; }
    }

    /// <summary>
    /// Search next to a Z already found for the plate: steps of StepSize (mm) around it, going further while the
    /// focus score rises, at most MaxSteps each way.
    /// </summary>
    public class ProgressiveSearchSettings
    {
        public double StepSize { get; set; }

        public int MaxSteps { get; set; }
    }

    /// <summary>
    /// Search of the whole range (first target, or a target far from the last): from MinZ to MaxZ (mm) in steps of StepSize.
    /// </summary>
    public class SearchInRangeSettings
    {
        public double MinZ { get; set; }

        public double MaxZ { get; set; }

        public double StepSize { get; set; }
    }
}
