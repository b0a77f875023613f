using Newtonsoft.Json;

namespace Flash.DataModel.Profile
{
    /// <summary>
    /// One step of a cycling profile: reach the temperatures at the ramping speed, then hold them for the duration.
    /// Suite sends a single "temperature" or six "gradient" temperatures; ThermocycleProfileStepConverter turns a single
    /// temperature into a gradient before this is read, so the temperatures always come in "gradient".
    /// </summary>
    public class ThermocycleProfileStep
    {
        [JsonConstructor]
        public ThermocycleProfileStep(float[] gradient, int duration, float rampingSpeed, string name,
            float? gradientFrom = null, float? gradientTo = null)
        {
            TemperatureArray = gradient == null ? null : new TemperatureArray(gradient);
            Duration = duration;
            RampingSpeed = rampingSpeed;
            Name = name;
            GradientFrom = gradientFrom;
            GradientTo = gradientTo;
        }

        public int Index { get; set; }

        /// <summary>
        /// The single temperature Suite gave, 0 for a gradient step.
        /// </summary>
        public float Temperature { get; set; }

        [JsonIgnore]
        public TemperatureArray TemperatureArray { get; }

        [JsonIgnore]
        public bool IsAllTemperaturesSame => TemperatureArray?.IsAllTemperaturesSame ?? true;

        /// <summary>
        /// Hold time in seconds.
        /// </summary>
        public int Duration { get; }

        public float RampingSpeed { get; }

        public string Name { get; }

        public float? GradientFrom { get; }

        public float? GradientTo { get; }

        public OverUnderShootEnum OverUnderShoot { get; set; } = OverUnderShootEnum.NoOverUnderShoot;

        public override string ToString() =>
            $"Step {Index}: {TemperatureArray}, {Duration}s, ramp {RampingSpeed}";
    }
}
