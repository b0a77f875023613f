namespace Flash.DataModel.SupportPackages;

/// <summary>
/// Specifies a date and time range.
/// </summary>
public sealed class DateTimeRange
{
    /// <summary>
    /// Constructs a new <see cref="DateTimeRange"/> for the given <see cref="DateTime"/>s.
    /// </summary>
    /// <param name="from">Start date and time of the range.</param>
    /// <param name="to">End date and time of the range.</param>
    /// <exception cref="ArgumentException">Thrown if <paramref name="from"/> is greater than <paramref name="to"/> or when <paramref name="from"/> is not the same <see cref="DateTime.Kind"/> as <paramref name="to"/>.</exception>
    public DateTimeRange(DateTime from, DateTime to)
    {
        // Equal values pass this check, giving a zero-length range.
        if (from > to)
        {
            throw new ArgumentException($"The '{from}' parameter cannot be greater than the '{to}' parameter.", nameof(from));
        }

        // DateTime comparison ignores Kind, so the ordering check above only holds when both kinds
        // match. A mismatched pair that also fails the ordering check reports the ordering error
        // instead.
        if (from.Kind != to.Kind)
        {
            throw new ArgumentException($"The '{from}' and the '{to}' parameters must be of the same kind ({nameof(DateTime)}.{nameof(DateTime.Kind)}).");
        }

        this.From = from;
        this.To = to;
    }

    /// <summary>
    /// Beginning of the date and time range.
    /// </summary>
    public DateTime From { get; }

    /// <summary>
    /// End of the date and time range.
    /// </summary>
    public DateTime To { get; }

    /// <summary>
    /// Converts this <see cref="DateTimeRange"/> to a string in its string literal format.
    /// </summary>
    /// <returns>
    /// A string with the format <c>{From} -- {To}</c>.
    /// </returns>
    public override string ToString() => $"{this.From} -- {this.To}";
}
