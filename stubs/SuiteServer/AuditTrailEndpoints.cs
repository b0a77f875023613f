namespace SuiteServer;

/// <summary>
/// The audit-trail service of the Suite host: its health and the events the instrument reports.
/// </summary>
public static class AuditTrailEndpoints
{
    public static void MapAuditTrail(this WebApplication app)
    {
        app.MapGet("audit-trail/v0/health", () => new { status = "OK" });
        app.MapPost("instrument/v0/audit-trail/events", () => Results.Ok());
    }
}
