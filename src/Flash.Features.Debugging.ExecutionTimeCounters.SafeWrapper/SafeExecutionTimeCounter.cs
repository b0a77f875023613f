/*
 * Hands out the root counter, at depth 0, of a shared ExecutionTimeCounter and logs its report at
 * debug level, turning any report failure into a warning so the command goes on.
 */
using System;
using Flash.Helpers.Debugging.ExecutionTimeCounters;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Debugging.ExecutionTimeCounters.SafeWrapper
{
    /// <summary>
    /// Wraps an <see cref="ExecutionTimeCounter"/> for a command: the report never makes the command fail.
    /// </summary>
    public sealed class SafeExecutionTimeCounter
    {
        private readonly ExecutionTimeCounter _counter;

        public SafeExecutionTimeCounter(ExecutionTimeCounter counter)
        {
            _counter = counter;
        }

        /// <summary>
        /// Sub-counters started from this root get depth 1, their own ones depth 2, and so on.
        /// </summary>
        public DisposableTimeCounter StartRootCounter(string name, string key) => new(_counter, 0, name, key);

        public void FinishAndGenerateReport(ICSWLogger logger)
        {
            try
            {
                logger.LogDebug(_counter.GenerateReport());
            }
            catch (Exception ex)
            {
                logger.LogExceptionAsWarning("Execution time report failed", ex);
            }
        }
    }
}
