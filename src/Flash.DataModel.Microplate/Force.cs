// ReSharper disable ParameterHidesMember

namespace Flash.DataModel.Microplate;

public class Force
{
    /// <summary>
    /// Two-character prefixes for which no force is reported.
    /// </summary>
    private static readonly IEnumerable<string> forceExclusionsPrefixes = new List<string> { "00", "01", "02", "03", "04", "05", "06", "07", "08", "09", "99" };
    private bool ShouldExcludeExtraction { get; }
    private string IdentifierString { get; }

    private string ForcePart { get; }

    public Force(string identifierString)
    {
        this.IdentifierString = identifierString;
        // Only the first two characters carry the force, so Substring needs the identifier to be
        // at least two characters long.
        this.ForcePart = this.IdentifierString.Substring(0, 2);
        this.ShouldExcludeExtraction = forceExclusionsPrefixes.Contains(this.ForcePart);
    }

    /// <summary>
    /// Decodes the two-digit prefix. An excluded, zero or non-numeric prefix returns false with 0.
    /// A value from 10 to 19 is scaled by 100 and capped at 1050, so 10 gives 1000 and 12 gives
    /// 1050. Any other value is scaled by 10, so 25 gives 250.
    /// </summary>
    public bool TryGetForce(out int value)
    {
        if (this?.ForcePart != null && this.ShouldExcludeExtraction)
        {
            value = 0;
            return false;
        }

        var isValidForce = int.TryParse(this.ForcePart, out var rawForce);
        if (!isValidForce || rawForce == 0)
        {
            value = 0;
            return false;
        }

        if (rawForce < 20 && rawForce >= 10)
        {
            value = Math.Min(rawForce * 100, 1050);
            return true;
        }

        value = rawForce * 10;
        return true;
    }
}
