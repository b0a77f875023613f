using Flash.Configuration;

namespace Flash.Storages.Cache.Abstractions.Extensions
{
    public static class CacheServiceExtensions
    {
        public static ApplicationSettingsConfigJson GetApplicationSettingsConfigJson(this ICacheService cacheService)
        {
            return cacheService.GetConfigCacheItem<ApplicationSettingsConfigJson>(ConfigCacheKey.ApplicationSettings);
        }
    }
}
