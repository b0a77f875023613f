using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Talbetra.Flash.Driver.Illuminator;

namespace Flash.Driver.Illuminator
{
    /// <summary>
    ///     Settings of an LED; <see cref="Type" /> selects the driver.
    /// </summary>
    public class IlluminatorSetting
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public IlluminatorTypes Type { get; set; }

        public string Name { get; set; }

        /// <summary>
        ///     Power at 100%.
        /// </summary>
        public double MaxPower { get; set; }
    }
}
