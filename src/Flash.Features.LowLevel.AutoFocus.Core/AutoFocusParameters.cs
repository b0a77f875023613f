/*
 * Exposes the autofocus capture and search settings as flat properties. Each read goes back
 * through the cache's imaging settings, so a value reflects the cache at the moment of access, not
 * at construction.
 */
using Flash.Configuration;
using Flash.Features.LowLevel.AutoFocus.Abstractions.Settings;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;

namespace Flash.Features.LowLevel.AutoFocus.Core
{
    public class AutoFocusParameters
    {
        private readonly ICacheService _cache;
        
        public AutoFocusParameters(ICacheService cache) => _cache = cache;

        public OpticalFilterPair AFChannel => AFSettings.AFChannel;
        public Binning Binning => AFCapture.Binning;
        public RotationFlag RotationFlag => AFCapture.RotationFlag;
        /// <summary>
        /// ExposureTime and Gain are cast to float on every read. Callers get float, whatever type
        /// the stored setting has.
        /// </summary>
        public float ExposureTime => (float) AFCapture.ExposureTime;
        public float Gain => (float) AFCapture.Gain;
        public double IlluminationPower => AFCapture.IlluminationPower;
        public bool SaveToDisk => AFCapture.SaveToDisk;
        public string SaveDirectory => AFCapture.SaveDirectory;
        public string SaveFormat => AFCapture.SaveFormat;
        public ProgressiveSearchSettings ProgressiveSearch => AFSearchSetting.ProgressiveSearch;
        public SearchInRangeSettings SearchInRange => AFSearchSetting.SearchInRange;
        /// <summary>
        /// This property is re-evaluated on every access, so no snapshot is kept. Reading several
        /// properties in a row can mix values if the cached settings change in between.
        /// </summary>
        private AFSettings AFSettings => _cache.GetImagingSettings().AFSettings;
        internal AFSearchSetting AFSearchSetting => AFSettings.AFSearch;
        private AFCaptureSetting AFCapture => AFSettings.AFCapture;
    }
}
