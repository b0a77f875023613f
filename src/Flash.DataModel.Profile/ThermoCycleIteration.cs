namespace Flash.DataModel.Profile
{
    /// <summary>
    /// Where thermocycling stands: cycling group, repetition and step; a plate resumes from it.
    /// </summary>
    public class ThermoCycleIteration
    {
        public ThermoCycleIteration(int profileCyclingIndex, int repetition, int cyclingStepIndex)
        {
            ProfileCyclingIndex = profileCyclingIndex;
            Repetition = repetition;
            CyclingStepIndex = cyclingStepIndex;
        }

        public int ProfileCyclingIndex { get; }

        public int Repetition { get; }

        public int CyclingStepIndex { get; }
    }
}
