/*
 * Starts a slot in the shared ExecutionTimeCounter at construction and keeps the index Start
 * returns, which Stop receives on finish; sub-counters use the same ExecutionTimeCounter one depth
 * deeper.
 */
using System;
using Flash.Helpers.Debugging.ExecutionTimeCounters;

namespace Flash.Features.Debugging.ExecutionTimeCounters
{
    /// <summary>
    /// One running counter of an <see cref="ExecutionTimeCounter"/>; it stops when finished or disposed.
    /// </summary>
    public sealed class DisposableTimeCounter : ITimeSubCounterCreator, IDisposable
    {
        private readonly ExecutionTimeCounter _counter;
        private readonly int _depth;
        private readonly int _index;

        public DisposableTimeCounter(ExecutionTimeCounter counter, int depth, string name, string key)
        {
            _counter = counter;
            _depth = depth;
            _index = counter.Start(depth, name, key);
        }

        public DisposableTimeCounter StartSubCounter(string name, string key) => new(_counter, _depth + 1, name, key);

        public void FinishCounting() => _counter.Stop(_index);

        /// <summary>
        /// Dispose and FinishCounting both call Stop, so calling both, or either twice, stops the
        /// same index again.
        /// </summary>
        public void Dispose() => FinishCounting();
    }
}
