namespace Flash.Common.Services.JournalLogs.Abstractions
{
    /// <summary>
    /// Dumps a time range of the system journal into the logs folder.
    /// </summary>
    public interface IJournalLogsService
    {
        /// <summary>
        /// Writes the system journal of the time range to a file of the logs folder.
        /// </summary>
        void DumpJournalLogs(DateTime from, DateTime to);
    }
}
