using System;

namespace Flash.Common.Instrument
{
    /// <summary>
    /// Marks a value that applies only to the given instrument types.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class CompatibleWithInstrumentAttribute : Attribute
    {
        public CompatibleWithInstrumentAttribute(params InstrumentType[] instrumentTypes)
        {
            InstrumentTypes = instrumentTypes;
        }

        public InstrumentType[] InstrumentTypes { get; }
    }
}
