/*
 * Loads every hand teaching settings entry from the cache, keyed by config key. It lets a new
 * search start Z offset be applied to all of them at once. SaveAllSettings then writes each entry
 * to its own config file. The two calls are separate, so an applied offset stays in memory until
 * the save.
 */
using Flash.Features.Business.HandCalibration.Abstractions.AutomaticCalibration;
using Flash.DataModel.MechanicalTeaching;
using Flash.Storages.Cache.Abstractions;
using Talbetra.Flash.Common.Logger;
using Flash.Storages.Cache.Abstractions.Extensions;
using System.Collections.Generic;

namespace Flash.Features.Business.HandCalibration.Core.AutomaticCalibration
{
    public class HandTeachingSettingsService : IHandTeachingSettingsService
    {
        /// <summary>
        /// Number of decimal places kept when the offset Z is copied into each entry.
        /// </summary>
        private const int ROUNDING_LEVEL = 2;
        private readonly ICSWLogger _logger;
        private readonly IConfigFileSaver _configFileSaver;
        private readonly IDictionary<ConfigCacheKey, HandTeachingSettings> _handTeachingSettingsDictionary;

        public HandTeachingSettingsService(ICacheService cacheService, IConfigFileSaver configFileSaver, ICSWLogger logger)
        {
            _configFileSaver = configFileSaver;
            _logger = logger;
            _handTeachingSettingsDictionary = cacheService.GetAllHandTeachingSettings();
        }

        public void ApplyNewSearchStartPositionOffsetZ(HandTeachingOffset settings)
        {
            foreach (var entry in _handTeachingSettingsDictionary.Values)
            {
                // Every entry gets the same rounded value, for example an offset Z of 1.236
                // becomes 1.24; with no entries loaded nothing changes.
                entry.SearchStartPositionOffset.Z = System.Math.Round(settings.Z, ROUNDING_LEVEL);
            }
        }

        public void SaveAllSettings()
        {
            // Each entry is saved under its own key and logged separately, so an exception on one
            // save leaves the later entries unsaved.
            foreach (var (configCacheKey, handTeachingSettings) in _handTeachingSettingsDictionary)
            {
                _configFileSaver.Save(handTeachingSettings, configCacheKey);
                _logger.LogInfo($"{AutomaticHandCalibration.AHComponent} Saved value into {configCacheKey}.");
            }
        }
    }
}
