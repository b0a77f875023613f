using System.Collections.Generic;
using Flash.Common.Configuration;

namespace Flash.Configuration
{
    /// <summary>
    /// OverUndershootSettings.json: the thermocycler overshoots (heating) or undershoots (cooling) a step's
    /// temperature for a while when the step changes the temperature by more than a threshold.
    /// </summary>
    public class OverUndershootSettings : ConfigJson<OverUndershootSettings>
    {
        public IList<OvershootSettings> OvershootSteps { get; set; } = new List<OvershootSettings>();

        public IList<UndershootSettings> UndershootSteps { get; set; } = new List<UndershootSettings>();
    }

    public class OvershootSettings
    {
        /// <summary>
        /// Degrees above the step's temperature.
        /// </summary>
        public float OverTemp { get; set; }

        /// <summary>
        /// Seconds.
        /// </summary>
        public int OverTime { get; set; }

        public float OverRampRate { get; set; }

        public float OverTempDeltaThreshold { get; set; }

        public int OverTimeDeltaThreshold { get; set; }
    }

    public class UndershootSettings
    {
        /// <summary>
        /// Degrees below the step's temperature.
        /// </summary>
        public float UnderTemp { get; set; }

        /// <summary>
        /// Seconds.
        /// </summary>
        public int UnderTime { get; set; }

        public float UnderRampRate { get; set; }

        public float UnderTempDeltaThreshold { get; set; }

        public int UnderTimeDeltaThreshold { get; set; }
    }
}
