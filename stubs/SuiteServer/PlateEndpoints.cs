using System.Text.Json.Nodes;

namespace SuiteServer;

/// <summary>
/// The plates: a plate posted can be read back, locked, unlocked and given a barcode; the list filters by barcode and
/// status (by name or number).
/// </summary>
public static class PlateEndpoints
{
    /// <summary>
    /// The plate statuses in the order the instrument numbers them (FlashPlateStatus): the instrument posts a plate's
    /// status as its number.
    /// </summary>
    private static readonly string[] Statuses =
        { "DRAFTED", "DEFINED", "LOADED", "RUNNING", "RUN_COMPLETED", "RUN_FAILED", "RUN_STOPPED", "PlateCreated" };

    public static void MapPlates(this WebApplication app)
    {
        const string plates = $"{ConnectionEndpoints.Instrument}/v2/plate";

        app.MapGet(plates, (SuiteState state, string barcode, string status) =>
            state.Plates.Values.Where(p => Matches(p, "barcode", barcode) && StatusMatches(p, status)).ToArray());

        app.MapGet($"{plates}/{{uuid}}", (SuiteState state, string uuid) =>
            state.Plates.TryGetValue(uuid, out JsonObject plate) ? Results.Ok(plate) : Results.NotFound());

        app.MapPost(plates, async (SuiteState state, HttpRequest request) =>
        {
            JsonObject plate = (await JsonNode.ParseAsync(request.Body))!.AsObject();
            plate.Remove("errorStatus"); // the instrument's own error status of the plate: Suite answers its plate without it
            if (string.IsNullOrEmpty((string)plate["uuid"]))
            {
                plate["uuid"] = Guid.NewGuid().ToString();
            }

            state.Plates[(string)plate["uuid"]] = plate;
            return plate;
        });

        app.MapPost($"{ConnectionEndpoints.Instrument}/v2/lockPlate/{{uuid}}", (SuiteState state, string uuid) => SetLocked(state, uuid, true));
        app.MapDelete($"{ConnectionEndpoints.Instrument}/lockPlate/{{uuid}}", (SuiteState state, string uuid) => SetLocked(state, uuid, false));

        app.MapPut($"{ConnectionEndpoints.Instrument}/plate-barcode/{{uuid}}", async (SuiteState state, string uuid, HttpRequest request) =>
        {
            if (!state.Plates.TryGetValue(uuid, out JsonObject plate))
            {
                return Results.NotFound();
            }

            plate["barcode"] = (string)(await JsonNode.ParseAsync(request.Body))?["barcode"];
            return Results.Ok();
        });
    }

    private static bool Matches(JsonObject plate, string name, string value) =>
        string.IsNullOrEmpty(value) || string.Equals(plate[name]?.ToString(), value, StringComparison.OrdinalIgnoreCase);

    // the status given as its name or its number, on either side
    private static bool StatusMatches(JsonObject plate, string value) =>
        string.IsNullOrEmpty(value) || string.Equals(StatusName(plate["status"]?.ToString()), StatusName(value), StringComparison.OrdinalIgnoreCase);

    private static string StatusName(string status) =>
        int.TryParse(status, out int number) && number >= 0 && number < Statuses.Length ? Statuses[number] : status;

    private static IResult SetLocked(SuiteState state, string uuid, bool locked)
    {
        if (!state.Plates.TryGetValue(uuid, out JsonObject plate))
        {
            return Results.NotFound();
        }

        plate["locked"] = locked;
        return Results.Ok(plate);
    }
}
