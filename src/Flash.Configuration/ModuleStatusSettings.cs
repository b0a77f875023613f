using System.Collections.Generic;
using Flash.Common.Configuration;

namespace Flash.Configuration
{
    /// <summary>
    /// DrawerSlotsStatus1.json (and 2): which slots of a drawer the program last found a plate in.
    /// </summary>
    public class DrawerSlotsStatus : ConfigJson<DrawerSlotsStatus>
    {
        public IDictionary<int, bool> SlotsStatus { get; set; } = new Dictionary<int, bool>();
    }

    /// <summary>
    /// What a drawer slot's LED shows.
    /// </summary>
    public enum HmiLedEvent
    {
        Clear,
        ItemInDrawer,
        Error
    }

    /// <summary>
    /// IluminatorConfig.json: the colour ("#RRGGBB") of a drawer slot's LED for each event.
    /// </summary>
    public class IluminatorConfigJson : ConfigJson<IluminatorConfigJson>
    {
        public IDictionary<HmiLedEvent, string> HmiLedEvents { get; set; }
    }

    /// <summary>
    /// SystemSettings.json: instrument-wide settings.
    /// </summary>
    public class SystemSettings : ConfigJson<SystemSettings>
    {
        /// <summary>
        /// After this many hours without homing, the hand is homed again.
        /// </summary>
        public double HandHomingTimeIntervalInHours { get; set; }

        /// <summary>
        /// The lab seals plates with an automatic sealer: a plate found with its top seal on is reported.
        /// </summary>
        public bool PlateAutomaticSealerEnabled { get; set; }

        public RuntimeMode RuntimeMode { get; set; } = new();
    }

    public class RuntimeMode
    {
        /// <summary>
        /// Silent mode: top seal recognition is off.
        /// </summary>
        public bool IsSilentModeEnabled { get; set; }
    }

    /// <summary>
    /// PlatesRun.json: how many plates the instrument ran.
    /// </summary>
    public class PlatesRun : ConfigJson<PlatesRun>
    {
        public int PlatesRunCount { get; set; }
    }
}
