namespace Flash.Features.Business.SupportPackages.Core.Journal
{
    /// <summary>
    /// JournalLogConverter converts the journal logs in ISO8601 to ISO8601Precise.
    /// At this time (09/2021) we cannot generate a journal in which the date ends with Z.
    /// This Class will modify date in the journal log received. With this the SCP will be able to send us the correct journal format.
    /// </summary>
    public interface IJournalLogConverter
    {
        /// <summary>
        /// Check if the journal log received need to be modified to send the support package.
        /// </summary>
        /// <param name="journalArguments">Log format</param>
        /// <param name="journalLine">Log line</param>        
        /// <returns>
        /// The modified log line if the format needs correction, otherwise the log line unchanged.
        /// If correction is need, the date will the same, only the format will change.
        /// e.g. 2021-10-26T16:34:44.753775-0300 to 2021-10-26T16:34:44.753Z
        /// </returns>
        /// <remarks>
        /// This is a temporary solution.
        /// </remarks>
        string ModifyTimestampFormat(string journalArguments, string journalLine);
    }
}
