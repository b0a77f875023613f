using System;
using System.Text.RegularExpressions;

namespace Flash.Features.Business.SupportPackages.Core.Journal
{
    /// <summary>
    /// JournalLogConverter converts the journal logs in ISO8601 to ISO8601Precise.
    /// At this time (09/2021) we cannot generate a journal in which the date ends with Z.
    /// This Class will modify date in the journal log received. With this the SCP will be able to send us the correct journal format.
    /// </summary>
    public class JournalLogConverter : IJournalLogConverter
    {
        const string JOURNAL_ISO = "short-iso-precise";
        /// <summary>
        /// Matches a timestamp with six fractional digits and no offset, e.g.
        /// 2021-10-26T19:34:37.489368. That is 26 characters.
        /// </summary>
        const string REGEX_PATTERN = "[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}.[0-9]{6}";
        const string ZULU_TIME_SYMBOL = "Z";
        readonly Regex _regex;

        public JournalLogConverter()
        {
            _regex = new Regex(REGEX_PATTERN, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Check if the journal log received need to be modified to send the support package.
        /// </summary>
        /// <param name="journalArguments">Log format</param>
        /// <param name="journalLine">Log line</param>        
        /// <returns>
        /// The modified log line if the format needs correction, otherwise the log line unchanged.
        /// If correction is need, the date will be the same, only the format will change.
        /// e.g. 2021-10-26T16:34:44.753775-0300 to 2021-10-26T16:34:44.753Z
        /// </returns>
        /// <remarks>
        /// This is a temporary solution.
        /// </remarks>
        public string ModifyTimestampFormat(string journalArguments, string journalLine)
        {
            // Only lines from the short-iso-precise output format are rewritten. Other lines, and
            // lines not starting with a timestamp, are returned unchanged.
            if (journalArguments.Contains(JOURNAL_ISO) && LogLineStartsWithDate(journalLine))
            {
                // Assumes the timestamp is followed by a five-character offset. In
                // 2021-10-26T16:34:44.753775-0300 the eight characters from index 23 are
                // "775-0300". Inserting Z there gives 2021-10-26T16:34:44.753Z. The offset is
                // dropped, not applied, so the hour is not shifted.
                var journalLineWithoutDate = journalLine.Remove(23, 8);
                return journalLineWithoutDate.Insert(23, ZULU_TIME_SYMBOL);
            }
            return journalLine;
        }

        /// <summary>
        /// Check if the line starts with an ISO 8601 timestamp with microseconds. e.g. 2021-10-26T19:34:37.489368
        /// </summary>
        /// <param name="journalLogLine">A line from the journal log</param>
        /// <returns>True if the line starts with such a timestamp, otherwise false.</returns>
        /// <remarks>
        /// This is a temporary solution.
        /// </remarks>
        bool LogLineStartsWithDate(string journalLogLine)
        {
            // A null line or one shorter than a full timestamp is never converted.
            if (journalLogLine == null || journalLogLine.Length < 26)
            {
                return false;
            }

            // The cut is exactly the pattern's length, so a match must cover the start of the line
            // and nothing else.
            var date = journalLogLine.Substring(0, 26);

            return _regex.IsMatch(date);
        }
    }
}
