/*
 * Snapshot of an update preparation: its progress log, copied and total file counts, and
 * completion, cancellation and fault flags. Each UpdateLog pairs a severity from UpdateLogType
 * with a message, both fixed at construction.
 */
using System.Collections.Generic;

namespace Flash.Features.Business.SoftwareUpdate.Abstractions
{
    public class PrepareUpdateStatusInfo
    {
        public List<UpdateLog> ProgressLog { get; set; }

        public int CopiedFiles { get; set; }

        public int TotalFiles { get; set; }

        public bool IsCompleted { get; set; }

        public bool IsCancelled { get; set; }

        public bool IsFaulted { get; set; }
    }

    public class UpdateLog
    {
        public UpdateLog(UpdateLogType type, string message)
        {
            Type = type;
            Message = message;
        }

        public UpdateLogType Type { get; }

        public string Message { get; }
    }

    public enum UpdateLogType
    {
        Info,
        Warn,
        Error
    }
}
