namespace Flash.Features.Debugging.ExecutionTimeCounters
{
    /// <summary>
    /// A counter that the counters of its parts can be started under.
    /// </summary>
    public interface ITimeSubCounterCreator
    {
        DisposableTimeCounter StartSubCounter(string name, string key);
    }
}
