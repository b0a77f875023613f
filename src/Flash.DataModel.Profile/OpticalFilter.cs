using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Flash.DataModel.Profile
{
    /// <summary>
    /// Written as text: the colours as their EnumMember values, for example FarRed as "FARRED", and
    /// Unknown (0) and Empty (7) under their own names.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum OpticalFilter
    {
        /// <summary>
        /// This means that filter are not exist or outside the profile configuration
        /// </summary>
        Unknown,

        [EnumMember(Value = "GREEN")]
        Green,

        [EnumMember(Value = "YELLOW")]
        Yellow,

        [EnumMember(Value = "ORANGE")]
        Orange,

        [EnumMember(Value = "RED")]
        Red,

        [EnumMember(Value = "CRIMSON")]
        Crimson,

        [EnumMember(Value = "FARRED")]
        FarRed,

        Empty
    }
}
