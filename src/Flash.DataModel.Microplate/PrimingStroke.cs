// ReSharper disable ParameterHidesMember

namespace Flash.DataModel.Microplate;

public class PrimingStroke
{
    /// <summary>
    /// Codes for which no priming stroke is reported.
    /// </summary>
    private static readonly IEnumerable<string> primingStrokeExclusions = new List<string> { "00", "01", "99" };
    private bool ShouldExcludeExtraction { get; }
    public string PrimingStrokePart { get; }

    public PrimingStroke(string primingStrokeString)
    {
        this.PrimingStrokePart = primingStrokeString;
        this.ShouldExcludeExtraction = primingStrokeExclusions.Contains(this.PrimingStrokePart);
    }

    /// <summary>
    /// Returns false with NaN for an excluded or non-numeric code. Otherwise the number is read in
    /// tenths, so 25 gives 2.5 and 05 gives 0.5.
    /// </summary>
    public bool TryGetPrimingStroke(out float value)
    {
        if (this?.PrimingStrokePart != null && this.ShouldExcludeExtraction)
        {
            value = float.NaN;
            return false;
        }

        // float.TryParse follows the current culture, so any separator in the code is read
        // according to that culture.
        var isSuccess = float.TryParse(this.PrimingStrokePart, out var pStroke);

        if (!isSuccess)
        {
            value = float.NaN;
            return false;
        }

        value = pStroke / 10;
        return true;
    }
}
