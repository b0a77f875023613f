namespace Flash.NorvoLio.Client.Helpers
{
    /// <summary>
    /// Whether the NorvoLio master answers healthy, as NorvoLioStatusSynchronizerWorker last found it.
    /// </summary>
    public interface INorvoLioStatus
    {
        string Id { get; }

        bool IsMasterHealthy { get; }

        /// <summary>
        /// How often a request refused as unauthorized is retried with a new token.
        /// </summary>
        int MaxRetryCount { get; }

        void Set(bool isMasterHealthy);
    }
}
