namespace SuiteServer;

/// <summary>
/// The connection test (the instrument reads the echoed "Accept-version" header as "compatible") and the registration.
/// </summary>
public static class ConnectionEndpoints
{
    public const string Instrument = "instrument/{version:regex(^v\\d+$)}";

    public static void MapConnection(this WebApplication app)
    {
        app.MapGet($"{Instrument}/test-connection", (HttpContext context) =>
        {
            context.Response.Headers["Accept-version"] = context.Request.Headers["Accept-version"].ToString();
            return Results.Ok("connected");
        });

        // headers nickname, serialNumber, deviceName, cswVersion, instrumentType, instrumentVersion: kept as sent
        app.MapPost($"{Instrument}/register", () => Results.Ok());
    }
}
