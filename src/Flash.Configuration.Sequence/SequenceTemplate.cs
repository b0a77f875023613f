namespace Flash.Configuration.Sequence
{
    /// <summary>
    /// A hand sequence made from a calibration result: each step's position is taken as it is (Absolute) or offset by
    /// the taught coordinates.
    /// </summary>
    public class SequenceTemplate
    {
        public string Name { get; set; }

        public SequenceTemplateStep[] Steps { get; set; }
    }

    public class SequenceTemplateStep
    {
        public Sequence Sequence { get; set; }

        public bool Absolute { get; set; }
    }
}
