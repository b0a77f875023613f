using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Flash.DataModel.EventArguments
{
    /// <summary>
    /// Gripper calibration status
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum GripperCalibrationStatus
    {
        /// <summary>
        /// Start gripper calibration
        /// </summary>
        Start,

        /// <summary>
        /// Gripper calibration completed
        /// </summary>
        Completed,

        /// <summary>
        /// Gripper calibration error
        /// </summary>
        Error
    }
}
