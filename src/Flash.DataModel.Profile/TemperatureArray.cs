/*
 * Keeps one target temperature per heating zone, taken from one value repeated six times or from a
 * given array, and derives from it whether the zones agree, their extremes and a text form.
 */
using System.Globalization;
using System.Linq;

namespace Flash.DataModel.Profile
{
    /// <summary>
    /// Target temperatures of the thermocycler block, one per heating zone (a gradient when they differ).
    /// </summary>
    public class TemperatureArray
    {
        private const int ZONES_COUNT = 6;

        public TemperatureArray(float temperature)
            : this(Enumerable.Repeat(temperature, ZONES_COUNT).ToArray())
        {
        }

        public TemperatureArray(float[] temperatures)
        {
            Temperatures = temperatures;
        }

        public float[] Temperatures { get; }

        /// <summary>
        /// Compares each zone with the first; an empty array yields true, while Min and Max throw
        /// on it.
        /// </summary>
        public bool IsAllTemperaturesSame => Temperatures.All(t => t == Temperatures[0]);

        public float MinTemperature => Temperatures.Min();

        public float MaxTemperature => Temperatures.Max();

        /// <summary>
        /// Invariant culture keeps the decimal point, e.g. {60.5, 61} gives "60.5/61°C".
        /// </summary>
        public override string ToString() =>
            string.Join("/", Temperatures.Select(t => t.ToString(CultureInfo.InvariantCulture))) + "°C";
    }
}
