/*
 * Turns a yyMM code into the final second of that month and keeps the raw string. A code that
 * fails to parse leaves ExpiryDate null.
 */
using System.Globalization;

// ReSharper disable once CheckNamespace
namespace Flash.DataModel.Microplate;

public class ExpirationDate
{
    public DateTime? ExpiryDate { get; }

    public string ExpirationDateString { get; }

    public ExpirationDate(string expirationDateString)
    {
        this.ExpirationDateString = expirationDateString;
        try
        {
            var date = DateTime.ParseExact(this.ExpirationDateString, "yyMM", CultureInfo.InvariantCulture);
            // Moving to the start of the next month and then back one second gives the month's
            // last moment, whatever its length.
            date = date.AddMonths(1);
            this.ExpiryDate = date.AddSeconds(-1);
        }
        catch (FormatException)
        {
        }
    }
}
