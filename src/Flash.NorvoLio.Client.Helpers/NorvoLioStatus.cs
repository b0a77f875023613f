/*
 * Keeps the master's health in a volatile field, so a Set on one thread is seen by readers on
 * other threads. Id is random per instance.
 */
using System;

namespace Flash.NorvoLio.Client.Helpers
{
    public class NorvoLioStatus : INorvoLioStatus
    {
        private volatile bool _isMasterHealthy;

        public string Id { get; } = $"NorvoLio-{Guid.NewGuid():N}";

        public bool IsMasterHealthy => _isMasterHealthy;

        public int MaxRetryCount => 3;

        public void Set(bool isMasterHealthy)
        {
            _isMasterHealthy = isMasterHealthy;
        }
    }
}
