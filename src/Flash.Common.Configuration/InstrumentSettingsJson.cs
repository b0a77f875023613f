/*
 * Holds which instrument this is, as read from its settings file, and defines the two kinds of
 * interface the software can use to talk to the instrument.
 */
using Flash.Common.Instrument;

namespace Flash.Common.Configuration.InstrumentSettings
{
    /// <summary>
    /// InstrumentSettings.json: which instrument this is.
    /// </summary>
    public class InstrumentSettingsJson : ConfigJson<InstrumentSettingsJson>
    {
        public InstrumentType Type { get; set; }

        public string SerialNumber { get; set; }

        public string Version { get; set; }

        public PlexType PlexType { get; set; }

        public InstrumentInterfaceType InstrumentInterface { get; set; }

        /// <summary>
        /// Returns the stored value unchanged, so it is null when nothing set SerialNumber.
        /// </summary>
        public string GetSerialNumber()
        {
            return SerialNumber;
        }
    }

    public enum InstrumentInterfaceType
    {
        Standard,
        DirectElectricalInterface
    }
}
