using System;

namespace Flash.NorvoLio.Client.Helpers
{
    public class NorvoLioStatus : INorvoLioStatus
    {
        private const int RETRIES_WHILE_HEALTHY = 3;

        private volatile bool _isMasterHealthy;

        public string Id { get; } = $"NorvoLio-{Guid.NewGuid():N}";

        public bool IsMasterHealthy => _isMasterHealthy;

        // A new token can only be had while the master is up.
        public int MaxRetryCount => _isMasterHealthy ? RETRIES_WHILE_HEALTHY : 0;

        public void Set(bool isMasterHealthy)
        {
            _isMasterHealthy = isMasterHealthy;
        }
    }
}
