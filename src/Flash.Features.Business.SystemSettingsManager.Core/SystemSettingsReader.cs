/*
 * Returns the instrument's system settings from the cache service on each call; the reader keeps
 * no copy of its own, so each call sees what the cache holds.
 */
using Flash.Configuration;
using Flash.Features.Business.SystemSettingsManager.Abstractions;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;

namespace Flash.Features.Business.SystemSettingsManager.Core
{
    public sealed class SystemSettingsReader : ISystemSettingsReader
    {
        private readonly ICacheService _cacheService;

        public SystemSettingsReader(ICacheService cacheService)
        {
            _cacheService = cacheService;
        }

        public SystemSettings GetSettings() => _cacheService.GetSystemSettings();
    }
}
