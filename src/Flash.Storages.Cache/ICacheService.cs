using Flash.Common.Configuration.InstrumentSettings;

namespace Flash.Storages.Cache.Abstractions
{
    /// <summary>
    /// The instrument's settings, read once from the shipped settings files and kept in memory.
    /// </summary>
    public interface ICacheService
    {
        T GetConfigCacheItem<T>(ConfigCacheKey key);

        void SetConfigCacheItem(ConfigCacheKey key, object item);

        InstrumentSettingsJson GetInstrumentSettingsJson();
    }

    public interface IConfigFileSaver
    {
        void Save(object item, ConfigCacheKey key);
    }
}
