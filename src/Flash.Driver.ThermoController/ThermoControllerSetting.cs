using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Talbetra.Flash.Driver.ThermoController;

namespace Flash.Driver.ThermoController
{
    /// <summary>
    ///     Settings of a cycler's thermo controller; <see cref="Type" /> selects the driver.
    /// </summary>
    public class ThermoControllerSetting
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public ThermoControllerType Type { get; set; }

        /// <summary>
        ///     Unique device identifier for App UI and Manager identification usage
        /// </summary>
        public string TCDeviceID { get; set; }

        public float MinTemperature { get; set; } = -5;

        public float MaxTemperature { get; set; } = 110;

        public float MinAmbientTemperature { get; set; } = 5;

        /// <summary>
        ///     Ramp speeds in deg C/second.
        /// </summary>
        public float MinRampSpeed { get; set; } = 0.5f;

        public float MaxRampSpeed { get; set; } = 50;

        /// <summary>
        ///     In milliseconds
        /// </summary>
        public int EnableTimeout { get; set; }

        public int RampingTimeoutPercentage { get; set; }

        /// <summary>
        ///     Minutes of duty of the cycler before this run of the program.
        /// </summary>
        public uint TotalDutyMinutes { get; set; }
    }
}
