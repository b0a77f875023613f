/*
 * The master's health is read at Entries.MasterStatus.IsHealthy, three levels deep.
 */
namespace Flash.NorvoLio.Client.Dtos.HealthStatus
{
    /// <summary>
    /// NorvoLio's answer to GET health/local.
    /// </summary>
    public class HealthResponse
    {
        public HealthEntries Entries { get; set; }
    }

    public class HealthEntries
    {
        public HealthEntry MasterStatus { get; set; }
    }

    public class HealthEntry
    {
        public bool IsHealthy { get; set; }
    }
}
