/*
 * Collects named stopwatches in start order and renders them as an indented text report. Every
 * read and write of the list goes through one lock, so counters can be started, stopped and
 * reported from several threads.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace Flash.Helpers.Debugging.ExecutionTimeCounters
{
    /// <summary>
    /// Measures how long the named parts of a command take (a tree of counters), for the report in the log.
    /// </summary>
    public sealed class ExecutionTimeCounter
    {
        private readonly List<(int Depth, string Name, string Key, Stopwatch Watch)> _counters = new();
        private readonly object _sync = new();

        /// <summary>
        /// The returned index is the handle for Stop; it stays valid because entries are never
        /// removed.
        /// </summary>
        public int Start(int depth, string name, string key)
        {
            lock (_sync)
            {
                _counters.Add((depth, name, key, Stopwatch.StartNew()));
                return _counters.Count - 1;
            }
        }

        public void Stop(int index)
        {
            lock (_sync)
            {
                // The list holds tuple copies, but Stopwatch is a reference type, so this stops
                // the stored watch.
                _counters[index].Watch.Stop();
            }
        }

        public string GenerateReport()
        {
            lock (_sync)
            {
                var report = new StringBuilder("Execution times:");
                // Counters still running are left out, except those at depth 0, which show the
                // time elapsed so far.
                foreach (var counter in _counters.Where(c => !c.Watch.IsRunning || c.Depth == 0))
                {
                    // Indents two spaces per depth level. Example: depth 2, name "Load", key "A",
                    // 15 ms gives "    Load [A]: 15 ms".
                    report.AppendLine().Append(new string(' ', counter.Depth * 2))
                        .Append($"{counter.Name}{(counter.Key != null ? $" [{counter.Key}]" : "")}: {counter.Watch.ElapsedMilliseconds} ms");
                }

                return report.ToString();
            }
        }
    }
}
