using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Flash.DataModel.MechanicalTeaching
{
    /// <summary>
    /// The axis used for hand calibration
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum GripperCalibrationAxis
    {
        /// <summary>
        /// StringEnumConverter writes these by name, so renaming a member changes the JSON.
        /// </summary>
        Z,
        Y,
        X1,
        X2
    }
}
