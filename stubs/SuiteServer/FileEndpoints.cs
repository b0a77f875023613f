namespace SuiteServer;

/// <summary>
/// Labware files to download; image and support package uploads and plate notifications to receive (kept as requests).
/// </summary>
public static class FileEndpoints
{
    public static void MapFiles(this WebApplication app)
    {
        const string instrument = ConnectionEndpoints.Instrument;

        app.MapGet($"{instrument}/labware-files", (SuiteState state) =>
            state.LabwareFiles.Select(f => new { fileName = f.Key, fileContent = f.Value }).ToArray());

        app.MapPost($"{instrument}/plate/{{uuid}}/run-step/{{runStepId}}/image/{{position}}", () => Results.Ok());
        app.MapPost($"{instrument}/service/log", () => Results.Ok());
        app.MapPost($"{instrument}/plate/{{uuid}}/notification", () => Results.Ok());
    }
}
