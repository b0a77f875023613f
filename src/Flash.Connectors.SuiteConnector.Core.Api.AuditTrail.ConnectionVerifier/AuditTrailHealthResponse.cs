/*
 * Holds the body the health check reads, and the audit trail counts as up only when Status equals
 * "OK".
 */
namespace Flash.Connectors.SuiteConnector.Core.Api.AuditTrail.ConnectionVerifier
{
    internal class AuditTrailHealthResponse
    {
        public string Status { get; set; }
    }
}
