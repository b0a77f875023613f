/*
 * Typed getters over the settings cache: each one maps to a ConfigCacheKey and reads it with the
 * type that key's file holds, so callers never cast or name keys. Indexed modules (drawers,
 * thermocyclers, slot status) and per-target or per-module-type settings build a key name from a
 * string and parse it into the enum. A name with no matching key therefore throws
 * ArgumentException rather than returning null. GetAllHandTeachingSettings gathers every hand
 * teaching target and skips those without a file.
 */
using Flash.Configuration;
using Flash.DataModel.MechanicalTeaching;

namespace Flash.Storages.Cache.Abstractions.Extensions
{
    public static class CacheServiceExtensions
    {
        public static ApplicationSettingsConfigJson GetApplicationSettingsConfigJson(this ICacheService cacheService)
        {
            // ApplicationSettings and SoftwareSuiteSettings are the same enum value, so both read
            // the same cached object.
            return cacheService.GetConfigCacheItem<ApplicationSettingsConfigJson>(ConfigCacheKey.ApplicationSettings);
        }

        public static HandModuleSettings GetHandModuleSettings(this ICacheService cacheService)
        {
            return cacheService.GetConfigCacheItem<HandModuleSettings>(ConfigCacheKey.HandModuleSettings);
        }

        public static ImagerModuleSettings GetImagerModuleSettings(this ICacheService cacheService)
        {
            return cacheService.GetConfigCacheItem<ImagerModuleSettings>(ConfigCacheKey.ImagerModuleSettings);
        }

        public static PrimerRollerModuleSettings GetPrimerRollerModuleSettings(this ICacheService cacheService)
        {
            return cacheService.GetConfigCacheItem<PrimerRollerModuleSettings>(ConfigCacheKey.PrimerRollerModuleSettings);
        }

        public static BarcodeScannerModuleSettings GetBarcodeScannerModuleSettings(this ICacheService cacheService)
        {
            return cacheService.GetConfigCacheItem<BarcodeScannerModuleSettings>(ConfigCacheKey.BarcodeScanner);
        }

        /// <summary>
        /// The settings of the drawer a name ends with the index of ("Drawer0", "Drawer1"; "Drawer" is the first),
        /// and their key.
        /// </summary>
        public static (DrawerModuleSettings settings, ConfigCacheKey key) GetDrawerModuleSettings(this ICacheService cacheService, string name)
        {
            // The key is returned as well; it is what the saver methods take to write these
            // settings back.
            var key = IndexedKey("DrawerModuleSettings", name);
            return (cacheService.GetConfigCacheItem<DrawerModuleSettings>(key), key);
        }

        /// <summary>
        /// The settings of the thermocycler a name ends with the index of ("TC0", "Thermocycler1"; "Thermocycler" is
        /// the first), and their key.
        /// </summary>
        public static (TCModuleSettings settings, ConfigCacheKey key) GetThermocyclerModuleSettings(this ICacheService cacheService, string name)
        {
            var key = IndexedKey("TCModuleSettings", name);
            return (cacheService.GetConfigCacheItem<TCModuleSettings>(key), key);
        }

        /// <summary>
        /// The slot status of the drawer a name ends with the index of ("DrawerSlotsStatus0" is the first drawer's).
        /// </summary>
        public static DrawerSlotsStatus GetDrawerSlotsStatus(this ICacheService cacheService, string name)
        {
            return cacheService.GetConfigCacheItem<DrawerSlotsStatus>(IndexedKey("DrawerSlotsStatus", name));
        }

        public static IluminatorConfigJson GetIluminatorConfig(this ICacheService cacheService)
        {
            return cacheService.GetConfigCacheItem<IluminatorConfigJson>(ConfigCacheKey.IluminatorConfig);
        }

        public static OverUndershootSettings GetOverUndershootSettings(this ICacheService cacheService)
        {
            return cacheService.GetConfigCacheItem<OverUndershootSettings>(ConfigCacheKey.OverUndershootSettings);
        }

        public static SystemSettings GetSystemSettings(this ICacheService cacheService)
        {
            return cacheService.GetConfigCacheItem<SystemSettings>(ConfigCacheKey.SystemSettings);
        }

        public static ImagingSettings GetImagingSettings(this ICacheService cacheService)
        {
            return cacheService.GetConfigCacheItem<ImagingSettings>(ConfigCacheKey.ImagingSettings);
        }

        public static PlatesRun GetPlatesRun(this ICacheService cacheService)
        {
            return cacheService.GetConfigCacheItem<PlatesRun>(ConfigCacheKey.PlatesRun);
        }

        public static RollerExchangeSettings GetRollerExchangeSettings(this ICacheService cacheService)
        {
            return cacheService.GetConfigCacheItem<RollerExchangeSettings>(ConfigCacheKey.RollerExchangeSettings);
        }

        /// <summary>
        /// The hand teaching settings of a target (PlatePosition.GetTargetName), key "HandTeaching{target}".
        /// </summary>
        public static HandTeachingSettings GetHandTeachingSettings(this ICacheService cacheService, string targetName)
        {
            // Enum.Parse is case-sensitive here: target "Drawer1Slot1" gives
            // HandTeachingDrawer1Slot1, and an unknown or differently cased target throws
            // ArgumentException.
            return cacheService.GetConfigCacheItem<HandTeachingSettings>(Enum.Parse<ConfigCacheKey>("HandTeaching" + targetName));
        }

        private static ConfigCacheKey IndexedKey(string prefix, string name)
        {
            // Only the last character counts, and it is zero-based: "Drawer0" and "Drawer" give 0,
            // "TC1" gives 1, an empty name gives 0, and "Drawer10" also gives 0 because only its
            // final digit is read.
            int index = name.Length > 0 && char.IsDigit(name[^1]) ? name[^1] - '0' : 0;
            // The key number is one-based: index 0 gives DrawerModuleSettings1 and index 1 gives
            // DrawerModuleSettings2. Index 2 and above name no key, so Enum.Parse throws
            // ArgumentException.
            return Enum.Parse<ConfigCacheKey>(prefix + (index + 1));
        }

        public static NorvoLioSettings GetNorvoLioSettingsConfigJson(this ICacheService cacheService)
        {
            // With CacheService, this is read from appsettings.json through its file name map.
            return cacheService.GetConfigCacheItem<NorvoLioSettings>(ConfigCacheKey.NorvoLioSettings);
        }

        public static SupportPackageConfigJson GetSupportPackageSettings(this ICacheService cacheService)
        {
            return cacheService.GetConfigCacheItem<SupportPackageConfigJson>(ConfigCacheKey.SupportPackageSettings);
        }

        public static RemovableDiskSettings GetRemovableDiskSettings(this ICacheService cacheService)
        {
            return cacheService.GetConfigCacheItem<RemovableDiskSettings>(ConfigCacheKey.RemovableDiskSettings);
        }

        /// <summary>
        /// The labware of the thermocycler calibration cartridge: its barcode pattern tells a cartridge from a plate.
        /// </summary>
        public static Flash.Configuration.Microplate.MicroplateReference GetCyclerCartridgeLabware(this ICacheService cacheService)
        {
            return cacheService.GetConfigCacheItem<Flash.Configuration.Microplate.MicroplateReference>(ConfigCacheKey.CyclerCartridgeLabware);
        }

        public static ThermocycleCalibrationSettings GetCyclerCalibrationSettings(this ICacheService cacheService)
        {
            return cacheService.GetConfigCacheItem<ThermocycleCalibrationSettings>(ConfigCacheKey.ThermocycleCalibrationSettings);
        }

        public static HandTeachingOffset GetHandTeachingOffset(this ICacheService cacheService)
        {
            return cacheService.GetConfigCacheItem<HandTeachingOffset>(ConfigCacheKey.HandTeachingOffset);
        }

        /// <summary>
        /// The hand teaching settings of every target that has a settings file, by key.
        /// </summary>
        public static IDictionary<ConfigCacheKey, HandTeachingSettings> GetAllHandTeachingSettings(this ICacheService cacheService)
        {
            var settings = new Dictionary<ConfigCacheKey, HandTeachingSettings>();
            // HandTeachingOffset shares the prefix but holds an offset rather than per-target
            // settings, so it is excluded. The filter works on enum names, so any new HandTeaching
            // key is picked up without a change here.
            foreach (var key in Enum.GetValues<ConfigCacheKey>().Where(k => k.ToString().StartsWith("HandTeaching") && k != ConfigCacheKey.HandTeachingOffset))
            {
                try
                {
                    // Only a missing file is skipped; a missing folder or bad JSON still throws. A
                    // failed read adds nothing to the cache, so a missing file is looked for again
                    // on every call.
                    settings[key] = cacheService.GetConfigCacheItem<HandTeachingSettings>(key);
                }
                catch (System.IO.FileNotFoundException)
                {
                    // a target this instrument does not have
                }
            }

            // Targets whose file was missing are absent from the dictionary rather than mapped to
            // null.
            return settings;
        }

        public static IList<Flash.Configuration.Sequence.SequenceTemplate> GetHandSequenceTemplate(this ICacheService cacheService, Flash.DataModel.Modules.ModuleType moduleType)
        {
            // The key name is built from the module type's enum name. A module type with no
            // HandSequenceTemplate key throws ArgumentException.
            return cacheService.GetConfigCacheItem<List<Flash.Configuration.Sequence.SequenceTemplate>>(Enum.Parse<ConfigCacheKey>("HandSequenceTemplate" + moduleType));
        }

        public static PlateReferenceData GetPlateReferenceSettings(this ICacheService cacheService, Flash.DataModel.Modules.ModuleType moduleType)
        {
            // Only PrimerRoller, Thermocycler and Drawer have a PlateReference key; any other
            // module type makes Enum.Parse throw ArgumentException.
            return cacheService.GetConfigCacheItem<PlateReferenceData>(Enum.Parse<ConfigCacheKey>("PlateReference" + moduleType));
        }
    }
}
