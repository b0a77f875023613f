/*
 * Builds the journalctl arguments for the range in UTC. It streams journalctl's output line by
 * line through the timestamp converter into the file, then logs the outcome. The file is named
 * after the end of the range to the second, so two dumps that end in the same second write the
 * same file.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using Flash.Common.Services.JournalLogs.Abstractions;
using Flash.Features.Business.SupportPackages.Core.Journal;
using Flash.Utils.Processes;
using Talbetra.Flash.Common.Logger;

namespace Flash.Common.Services.JournalLogs.Core
{
    /// <summary>
    /// Writes the system journal of a time range (journalctl, timestamps as the support package has them) to
    /// Logs/Journal_&lt;end&gt;.log, where the support packages take it from. Without journalctl the file holds the reason.
    /// </summary>
    public class JournalLogsService : IJournalLogsService
    {
        private const string LOGS_DIRECTORY = "Logs";
        /// <summary>
        /// Both bounds are truncated to whole seconds in UTC. For example, a local time of
        /// 14:05:30.7 at UTC+2 is passed as 12:05:30 UTC.
        /// </summary>
        private const string JOURNAL_ARGUMENTS = "--utc --no-pager -o short-iso-precise --since \"{0:yyyy-MM-dd HH:mm:ss} UTC\" --until \"{1:yyyy-MM-dd HH:mm:ss} UTC\"";

        private readonly IJournalLogConverter _journalLogConverter;
        private readonly ICSWLogger _logger;

        public JournalLogsService(IJournalLogConverter journalLogConverter, ICSWLogger logger)
        {
            _journalLogConverter = journalLogConverter;
            _logger = logger;
        }

        public void DumpJournalLogs(DateTime from, DateTime to)
        {
            string arguments = string.Format(CultureInfo.InvariantCulture, JOURNAL_ARGUMENTS, from.ToUniversalTime(), to.ToUniversalTime());
            string path = Path.Combine(LOGS_DIRECTORY, $"Journal_{to.ToUniversalTime():yyyyMMdd_HHmmss}.log");
            // The directory is created first so that File.CreateText does not fail when Logs does
            // not exist yet.
            Directory.CreateDirectory(LOGS_DIRECTORY);
            try
            {
                using StreamWriter writer = File.CreateText(path);
                // The converter rewrites each line before it is written, and receives the whole
                // argument string along with the line.
                ProcessOutput.ReadLines("journalctl", arguments,
                    line => writer.WriteLine(_journalLogConverter.ModifyTimestampFormat(arguments, line)), CancellationToken.None);
            }
            catch (Win32Exception e)
            {
                // Only a failure to start journalctl is caught. The file is then overwritten with
                // the reason and the method returns early. Other exceptions propagate.
                File.WriteAllText(path, $"journalctl could not be run: {e.Message}");
                _logger.LogWarn($"Journal logs not written, journalctl could not be run: {e.Message}");
                return;
            }

            _logger.LogInfo($"Journal logs from {from} to {to} written to {path}");
        }
    }
}
