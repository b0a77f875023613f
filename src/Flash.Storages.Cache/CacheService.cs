/*
 * Serves the instrument's settings from JSON files in a config folder. Each file is read once, on
 * first request, and the deserialized object is kept in a thread-safe dictionary. Module sequences
 * are kept the same way in a second dictionary, read from a Sequences subfolder. Reads go through
 * GetOrAdd, so nothing is kept if reading or parsing throws. SetConfigCacheItem replaces a kept
 * object in memory only, and Save writes a file without touching the kept settings object; the
 * sequence Save writes the file and also replaces the kept sequence.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Flash.Common.Configuration.InstrumentSettings;
using Flash.Storages.Cache.Abstractions;
using Newtonsoft.Json;

namespace Flash.Storages.Cache.Core
{
    /// <summary>
    /// Reads each settings file of the config folder (one JSON file a key) on first use,
    /// keeps it in memory, and writes it back when saved.
    /// </summary>
    public class CacheService : ICacheService, IConfigFileSaver
    {
        public const string CONFIG_DIRECTORY = "Config";

        // keys that stand under several names: the file is named once
        private static readonly IReadOnlyDictionary<ConfigCacheKey, string> FileNames = new Dictionary<ConfigCacheKey, string>
        {
            { ConfigCacheKey.ApplicationSettings, "ApplicationSettings" },
            { ConfigCacheKey.SuiteConnectionSettings, "SuiteConnectionSettings" },
            { ConfigCacheKey.HandModuleSettings, "HandModuleSettings" },
            { ConfigCacheKey.ImagerModuleSettings, "ImagerModuleSettings" },
            { ConfigCacheKey.PrimerRollerModuleSettings, "PrimerRollerModuleSettings" },
            { ConfigCacheKey.CalibrationPlateTypes, "CalibrationPlateTypes" },
            { ConfigCacheKey.NorvoLioSettings, "appsettings" }
        };

        private readonly ConcurrentDictionary<ConfigCacheKey, object> _items = new ConcurrentDictionary<ConfigCacheKey, object>();
        private readonly ConcurrentDictionary<Flash.Configuration.Sequence.SequenceCacheKey, object> _sequences = new();
        private readonly string _configDirectory;

        public CacheService()
            : this(CONFIG_DIRECTORY)
        {
        }

        public CacheService(string configDirectory)
        {
            _configDirectory = configDirectory;
        }

        public T GetConfigCacheItem<T>(ConfigCacheKey key)
        {
            // The stored object is cast to T, so a key must be read with the same type it was
            // first read as. Enum names that alias one value share one entry, for example Hand and
            // HandModuleSettings.
            return (T)_items.GetOrAdd(key, k => JsonConvert.DeserializeObject<T>(File.ReadAllText(GetFilePath(k))));
        }

        public T GetSequenceCacheItem<T>(Flash.Configuration.Sequence.SequenceCacheKey key)
        {
            return (T)_sequences.GetOrAdd(key, k =>
                JsonConvert.DeserializeObject<T>(File.ReadAllText(Path.Combine(_configDirectory, "Sequences", k + ".json"))));
        }

        public void SetConfigCacheItem(ConfigCacheKey key, object item)
        {
            _items[key] = item;
        }

        public InstrumentSettingsJson GetInstrumentSettingsJson()
        {
            return GetConfigCacheItem<InstrumentSettingsJson>(ConfigCacheKey.InstrumentSettings);
        }

        public void ClearIf(Func<KeyValuePair<string, CacheItem>, bool> predicate)
        {
            foreach (var item in _items)
            {
                // Removing entries while enumerating is allowed on a ConcurrentDictionary.
                if (predicate(new KeyValuePair<string, CacheItem>(item.Key.ToString(), new CacheItem(item.Value))))
                {
                    _items.TryRemove(item.Key, out _);
                }
            }
        }

        public void Save(object item, ConfigCacheKey key)
        {
            File.WriteAllText(GetFilePath(key), JsonConvert.SerializeObject(item, Formatting.Indented));
        }

        public (string filePath, string fileContent) SavePartial<T>(T item, ConfigCacheKey key)
        {
            Save(item, key);
            // The returned content is read back from disk after writing, so it is exactly the
            // indented JSON now in the file.
            return (GetFilePath(key), File.ReadAllText(GetFilePath(key)));
        }

        public (string filePath, string fileContent) Save(Flash.Configuration.Sequence.ModuleSequence sequence, Flash.Configuration.Sequence.SequenceCacheKey key)
        {
            // each step names its kind ("Type"), as the sequence files are read
            var steps = new Newtonsoft.Json.Linq.JArray();
            foreach (var step in sequence.Sequences)
            {
                var json = Newtonsoft.Json.Linq.JObject.FromObject(step);
                json.AddFirst(new Newtonsoft.Json.Linq.JProperty("Type", step.GetType().Name));
                steps.Add(json);
            }

            // This sets the file name on the caller's sequence object as well, before that object
            // is kept in memory.
            sequence.SequenceFileName = key.ToString();
            var content = new Newtonsoft.Json.Linq.JObject
            {
                ["SequenceFileName"] = sequence.SequenceFileName,
                ["Sequences"] = steps
            }.ToString(Formatting.Indented);
            string path = Path.Combine(_configDirectory, "Sequences", key + ".json");
            File.WriteAllText(path, content);
            // The kept sequence becomes the caller's own object, so the next GetSequenceCacheItem
            // for this key returns it without reading the file.
            _sequences[key] = sequence;
            return (path, content);
        }

        private string GetFilePath(ConfigCacheKey key)
        {
            // An aliased enum value has no fixed ToString name, so such keys are mapped to their
            // file explicitly. Hand gives Config/HandModuleSettings.json and NorvoLioSettings
            // gives Config/appsettings.json, while an unmapped key such as BarcodeScanner gives
            // Config/BarcodeScanner.json.
            string name = FileNames.TryGetValue(key, out var fileName) ? fileName : key.ToString();
            return Path.Combine(_configDirectory, name + ".json");
        }
    }
}
