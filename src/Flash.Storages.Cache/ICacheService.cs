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

        /// <summary>
        /// A module's sequence file (Config/Sequences/{key}.json).
        /// </summary>
        T GetSequenceCacheItem<T>(Flash.Configuration.Sequence.SequenceCacheKey key);

        /// <summary>
        /// Drops the kept items the predicate picks (by key name); they are read again from their files on next use.
        /// </summary>
        void ClearIf(Func<KeyValuePair<string, CacheItem>, bool> predicate);
    }

    /// <summary>
    /// An item the cache keeps; settings read from their files do not expire.
    /// </summary>
    public sealed class CacheItem
    {
        public CacheItem(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public bool IsExpired => false;
    }

    public interface IConfigFileSaver
    {
        void Save(object item, ConfigCacheKey key);

        /// <summary>
        /// Saves a settings item the program changed (statistics, latching errors, calibration) to its file; gives the
        /// file and what was written.
        /// </summary>
        (string filePath, string fileContent) SavePartial<T>(T item, ConfigCacheKey key);

        /// <summary>
        /// Saves a module's sequence file (Config/Sequences/{key}.json) and keeps it; gives the file and what was written.
        /// </summary>
        (string filePath, string fileContent) Save(Flash.Configuration.Sequence.ModuleSequence sequence, Flash.Configuration.Sequence.SequenceCacheKey key);
    }
}
