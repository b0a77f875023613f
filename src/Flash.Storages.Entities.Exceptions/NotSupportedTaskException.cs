/*
 * Exception for a synchronization task whose activity kind is not handled. It derives from
 * `NotSupportedException` and carries the task id.
 */
using Flash.DataModel.Database.Enums;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Flash.Storages.Entities.Exceptions
{
    /// <summary>
    /// Task not supported in <see cref="SynchronizationActivityEnum"/>
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class NotSupportedTaskException : NotSupportedException
    {
        /// <summary>
        /// The message embeds the enum value's name and the task id, e.g. "Not supported type of
        /// activity X. Task id: 12.". The optional inner exception passes through to the base.
        /// </summary>
        public NotSupportedTaskException(SynchronizationActivityEnum synchronizationActivity, int taskId, Exception innerException = null)
            : base($"Not supported type of activity {synchronizationActivity}. Task id: {taskId}.", innerException)
        {
            TaskTaskId = taskId;
        }

        /// <summary>
        /// Exposes the failing task's id for callers that catch this type and need it without
        /// parsing the message.
        /// </summary>
        public int TaskTaskId { get; }
    }
}
