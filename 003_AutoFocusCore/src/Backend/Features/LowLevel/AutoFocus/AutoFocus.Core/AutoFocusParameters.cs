using Flash.Configuration;
using Flash.Features.LowLevel.AutoFocus.Abstractions.Settings;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Settings;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;

namespace Flash.Features.LowLevel.AutoFocus.Core
{
    public class AutoFocusParameters
    {
        private readonly ICacheService _cache;
        
        public AutoFocusParameters(ICacheService cache) => _cache = cache;

        public OpticalFilterPair AFChannel => AFSettings.AFChannel;
        public Binning Binning => ((CaptureSettings) AFCapture).Binning;
        public RotationFlag RotationFlag => ((CaptureSettings) AFCapture).RotationFlag;
        public float ExposureTime => (float) ((CaptureSettings) AFCapture).ExposureTime;
        public float Gain => (float) ((CaptureSettings) AFCapture).Gain;
        public double IlluminationPower => ((CaptureSettings) AFCapture).IlluminationPower;
        public bool SaveToDisk => AFCapture.SaveToDisk;
        public string SaveDirectory => AFCapture.SaveDirectory;
        public string SaveFormat => AFCapture.SaveFormat;
        public ProgressiveSearchSettings ProgressiveSearch => AFSearchSetting.ProgressiveSearch;
        public SearchInRangeSettings SearchInRange => AFSearchSetting.SearchInRange;
        private AFSettings AFSettings => _cache.GetImagingSettings().AFSettings;
        internal AFSearchSetting AFSearchSetting => AFSettings.AFSearch;
        private AFCaptureSetting AFCapture => AFSettings.AFCapture;
    }
}
