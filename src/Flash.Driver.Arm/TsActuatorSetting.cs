using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Talbetra.Flash.Driver.Motor;
using Talbetra.Flash.Driver.TwoStateActuator;

namespace Flash.Driver.Arm
{
    /// <summary>
    ///     Settings of a two-state actuator: the settings of its motor, which of its limit switches is the activated
    ///     state, and the HMI button flags. <see cref="Type" /> selects the driver.
    /// </summary>
    public class TsActuatorSetting : MotorSetting
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public new TwoStateTypes Type { get; set; }

        /// <summary>
        ///     "standard": activation moves toward the upper limit switch; "inverted": toward the lower one.
        /// </summary>
        public string ActivationPosition { get; set; }

        /// <summary>
        ///     "standard" or "inverted": the sign of the velocity of an activation.
        /// </summary>
        public string ActivationVelocityFlag { get; set; }

        /// <summary>
        ///     Bit of the button data of a press of the HMI button.
        /// </summary>
        public int HmiPressEventFlag { get; set; }

        /// <summary>
        ///     Bit of the button data of a manual push.
        /// </summary>
        public int HmiPushEventFlag { get; set; }

        /// <summary>
        ///     When set, moves go to these positions and are checked (the gripper).
        /// </summary>
        public ValidatedMoveSetting ValidatedMoveSetting { get; set; }
    }

    public class ValidatedMoveSetting
    {
        public double ActivatedPosition { get; set; }

        public double DeactivatedPosition { get; set; }

        public byte IterationToError { get; set; }

        public double MinActivatedPosition { get; set; }

        public double MaxActivatedPosition { get; set; }
    }
}
