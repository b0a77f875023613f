namespace Flash.Features.Debugging.ExecutionTimeCounters.Extensions
{
    public static class TimeSubCounterCreatorExtensions
    {
        /// <summary>
        /// Starts the counter of a part; dispose it (using) to stop it.
        /// </summary>
        public static DisposableTimeCounter StartSubCounterScope(this ITimeSubCounterCreator creator, string name, string key = null)
            => creator.StartSubCounter(name, key);
    }
}
