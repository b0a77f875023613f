using System.Text.Json.Nodes;

namespace SuiteServer;

/// <summary>
/// Lab automation: the next queued robot command (an empty object when none), acknowledgements, events and heartbeats.
/// </summary>
public static class LabAutomationEndpoints
{
    public static void MapLabAutomation(this WebApplication app)
    {
        const string instrument = ConnectionEndpoints.Instrument;

        app.MapGet($"{instrument}/robot/command/next", (SuiteState state) =>
            state.Commands.TryDequeue(out JsonObject command) ? command : new JsonObject());

        app.MapPost($"{instrument}/robot/command/complete/{{commandId}}", () => Results.Ok());
        app.MapPost($"{instrument}/robot/unsolicited-event/send", () => Results.Ok());
        app.MapPost($"{instrument}/heartbeat", () => true);
    }
}
