using Flash.Configuration;

namespace Flash.Storages.Cache.Abstractions.Extensions
{
    public static class CacheServiceExtensions
    {
        public static ApplicationSettingsConfigJson GetApplicationSettingsConfigJson(this ICacheService cacheService)
        {
            return cacheService.GetConfigCacheItem<ApplicationSettingsConfigJson>(ConfigCacheKey.ApplicationSettings);
        }

        public static HandModuleSettings GetHandModuleSettings(this ICacheService cacheService)
        {
            return cacheService.GetConfigCacheItem<HandModuleSettings>(ConfigCacheKey.HandModuleSettings);
        }

        public static NorvoLioSettings GetNorvoLioSettingsConfigJson(this ICacheService cacheService)
        {
            return cacheService.GetConfigCacheItem<NorvoLioSettings>(ConfigCacheKey.NorvoLioSettings);
        }
    }
}
