/*
 * Two message-only exception types that let callers catch failures of synchronization-task state
 * changes and purge-date updates separately.
 */
using System;

namespace Flash.Storages.Entities.Exceptions
{
    public class SynchronizationTaskChangeStateException : Exception
    {
        public SynchronizationTaskChangeStateException(string message) : base(message)
        {
        }
    }

    public class UpdatePurgeDateException : Exception
    {
        public UpdatePurgeDateException(string message) : base(message)
        {
        }
    }
}
