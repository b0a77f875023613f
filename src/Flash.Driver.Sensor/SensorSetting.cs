using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Talbetra.Flash.Driver;
using Talbetra.Flash.Driver.Sensor;

namespace Flash.Driver.Sensor
{
    /// <summary>
    ///     Settings of a plate sensor: the driver (<see cref="Type" />) and where it sits, as the device and the
    ///     index on it (a drawer's slot).
    /// </summary>
    public class SensorSetting
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public SensorTypes Type { get; set; }

        public string Name { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public DeviceType DeviceType { get; set; }

        public int Index { get; set; }
    }
}
