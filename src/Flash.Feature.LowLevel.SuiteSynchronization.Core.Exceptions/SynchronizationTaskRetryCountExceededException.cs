/*
 * Exception thrown when a queued synchronization task has reached the configured attempt limit.
 */
using System;

namespace Flash.Feature.LowLevel.SuiteSynchronization.Core.Exceptions
{
    public class SynchronizationTaskRetryCountExceededException : Exception
    {
        public SynchronizationTaskRetryCountExceededException(string message) : base(message)
        {
        }
    }
}
