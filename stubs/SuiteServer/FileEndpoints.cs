namespace SuiteServer;

/// <summary>
/// Labware files to download; image and support package uploads and plate notifications to receive (kept as requests).
/// A support package is taken only whole: the SHA1 of its file must be the "checksum" header the instrument sends.
/// </summary>
public static class FileEndpoints
{
    public static void MapFiles(this WebApplication app)
    {
        const string instrument = ConnectionEndpoints.Instrument;

        app.MapGet($"{instrument}/labware-files", (SuiteState state) =>
            state.LabwareFiles.Select(f => new { fileName = f.Key, fileContent = f.Value }).ToArray());

        app.MapPost($"{instrument}/plate/{{uuid}}/run-step/{{runStepId}}/image/{{position}}", () => Results.Ok());
        app.MapPost($"{instrument}/service/log", ReceiveSupportPackageAsync);
        app.MapPost($"{instrument}/plate/{{uuid}}/notification", () => Results.Ok());
    }

    private static async Task<IResult> ReceiveSupportPackageAsync(HttpRequest request)
    {
        IFormFile file = (await request.ReadFormAsync()).Files.GetFile("file");
        if (file == null)
        {
            return Results.BadRequest("no file");
        }

        await using Stream stream = file.OpenReadStream();
        string checksum = Convert.ToHexStringLower(await System.Security.Cryptography.SHA1.HashDataAsync(stream));
        return checksum == request.Headers["checksum"].ToString()
            ? Results.Ok()
            : Results.BadRequest($"checksum mismatch: received file {checksum}, header {request.Headers["checksum"]}");
    }
}
