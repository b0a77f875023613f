/*
 * Holds the hand teaching offset read from the config cache at construction. Callers change it
 * with SetSettings and persist it with SaveSettings, which writes it to the cache and to the
 * config file. Changes are not persisted until SaveSettings is called.
 */
using Flash.Features.Business.HandCalibration.Abstractions.AutomaticCalibration;
using Flash.DataModel.MechanicalTeaching;
using Flash.Storages.Cache.Abstractions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.HandCalibration.Core.AutomaticCalibration
{
    public class HandTeachingOffsetService : IHandTeachingOffsetService
    {
        private readonly HandTeachingOffset _handTeachingOffset;
        private readonly ICSWLogger _logger;
        private readonly ICacheService _cacheService;
        private readonly IConfigFileSaver _configFileSaver;

        public HandTeachingOffsetService(ICacheService cacheService, IConfigFileSaver configFileSaver, ICSWLogger logger)
        {
            _cacheService = cacheService;
            _configFileSaver = configFileSaver;
            _logger = logger;
            // The offset is read once here; GetSettings returns this same instance, and later
            // changes to the cache are not read back.
            _handTeachingOffset = cacheService.GetConfigCacheItem<HandTeachingOffset>(ConfigCacheKey.HandTeachingOffset);
        }

        public HandTeachingOffset GetSettings()
        {
            return _handTeachingOffset;
        }

        /// <summary>
        /// The cache entry is updated before the file is saved, and the log line is only written
        /// after both calls return.
        /// </summary>
        public void SaveSettings()
        {
            var configCacheKey = ConfigCacheKey.HandTeachingOffset;
            _cacheService.SetConfigCacheItem(configCacheKey, _handTeachingOffset);
            _configFileSaver.Save(_handTeachingOffset, configCacheKey);
            _logger.LogInfo($"{AutomaticHandCalibration.AHComponent} Saved value into {configCacheKey}.");
        }

        /// <summary>
        /// Copies Z, Y, X1 and X2 into the held object instead of replacing it, so the instance
        /// returned by GetSettings shows the new values; nothing is stored until SaveSettings.
        /// </summary>
        public void SetSettings(HandTeachingOffset settings)
        {
            _handTeachingOffset.Z = settings.Z;
            _handTeachingOffset.Y = settings.Y;
            _handTeachingOffset.X1 = settings.X1;
            _handTeachingOffset.X2 = settings.X2;
        }
    }
}
