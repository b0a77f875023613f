/*
 * Layout of wells and sections along one axis, with pitches and offsets.
 */
namespace Flash.DataModel.Microplate;

public class RowColDefintion
{
    public float OffsetFilling { get; init; }

    public float OffsetImaging { get; init; }

    public float SectionPitch { get; init; }

    public float WellPitch { get; init; }

    public ushort Count { get; init; }

    public ushort Sections { get; init; }

    /// <summary>
    /// A pitch matters only when there is more than one element. Count 1 with WellPitch 0 and
    /// Sections 1 is valid; Count 2 with WellPitch 0 is not.
    /// </summary>
    public bool IsValid() => this.Count > 0
        && (this.Count == 1 || this.WellPitch > 0)
        && this.Sections > 0
        && (this.Sections == 1 || this.SectionPitch > 0);
}
