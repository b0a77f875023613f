using System.Text.Json.Nodes;

namespace SuiteServer;

/// <summary>
/// Lab automation: the next queued robot command (an empty object when none), the same one until it is acknowledged;
/// acknowledgements, unsolicited events and heartbeats are kept to be read back (stand-in/robot/...).
/// </summary>
public static class LabAutomationEndpoints
{
    public static void MapLabAutomation(this WebApplication app)
    {
        const string instrument = ConnectionEndpoints.Instrument;

        // as Suite: the head of the queue is handed out again on each round until its acknowledgement arrives
        app.MapGet($"{instrument}/robot/command/next", (SuiteState state) =>
            state.Commands.TryPeek(out JsonObject command) ? command : new JsonObject());

        app.MapPost($"{instrument}/robot/command/complete/{{commandId}}", (SuiteState state, string commandId, JsonObject acknowledgement) =>
        {
            lock (state.Commands)
            {
                if (state.Commands.TryPeek(out JsonObject command)
                    && string.Equals((string)command["id"], commandId, StringComparison.OrdinalIgnoreCase))
                {
                    state.Commands.TryDequeue(out _);
                }
            }

            state.Acknowledgements.Enqueue(new JsonObject { ["commandId"] = commandId, ["acknowledgement"] = acknowledgement });
        });
        app.MapPost($"{instrument}/robot/unsolicited-event/send", (SuiteState state, JsonObject unsolicitedEvent) =>
            state.UnsolicitedEvents.Enqueue(unsolicitedEvent));
        app.MapPost($"{instrument}/heartbeat", (SuiteState state, JsonObject heartbeat) =>
        {
            state.Heartbeats.Enqueue(heartbeat);
            return true;
        });
    }
}
