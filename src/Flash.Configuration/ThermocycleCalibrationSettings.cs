using Flash.Common.Configuration;

namespace Flash.Configuration
{
    /// <summary>
    /// ThermocycleCalibrationSettings.json: how long a cycler calibration or adjustment may take, and the time the
    /// cycler is given to start its maintenance process (both in milliseconds).
    /// </summary>
    public class ThermocycleCalibrationSettings : ConfigJson<ThermocycleCalibrationSettings>
    {
        public int Timeout { get; set; }

        public int MaxStartupTime { get; set; }
    }
}
