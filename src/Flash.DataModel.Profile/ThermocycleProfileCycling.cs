using System.Collections.Generic;
using Flash.DataModel.Converters;
using Newtonsoft.Json;

namespace Flash.DataModel.Profile
{
    /// <summary>
    /// A group of the thermocycle run step: its steps repeated NumberOfCycles times.
    /// </summary>
    public class ThermocycleProfileCycling
    {
        public int Index { get; set; }

        public int NumberOfCycles { get; set; }

        public int LastCycle { get; set; }

        [JsonConverter(typeof(ThermocycleProfileStepConverter))]
        public IList<ThermocycleProfileStep> CyclingSteps { get; set; }

        public override string ToString() =>
            $"Cycling {Index}: {NumberOfCycles}x [{string.Join("; ", CyclingSteps ?? new List<ThermocycleProfileStep>())}]";
    }
}
