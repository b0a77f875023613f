using System.Text.Json.Nodes;

namespace SuiteServer;

/// <summary>
/// The stand-in's own calls (not Suite's): what it received, the labware files and robot commands to hand out, and what
/// the instrument answered to the robot commands.
/// </summary>
public static class StandInEndpoints
{
    public static void MapStandIn(this WebApplication app)
    {
        app.MapGet("stand-in/requests", (SuiteState state) => state.Requests);

        app.MapPost("stand-in/labware-files", (SuiteState state, LabwareFile[] files) =>
        {
            state.LabwareFiles.Clear();
            foreach (LabwareFile file in files)
            {
                state.LabwareFiles[file.FileName] = file.FileContent;
            }
        });

        app.MapPost("stand-in/robot/commands", (SuiteState state, JsonObject command) => state.Commands.Enqueue(command));
        app.MapGet("stand-in/robot/acknowledgements", (SuiteState state) => state.Acknowledgements);
        app.MapGet("stand-in/robot/unsolicited-events", (SuiteState state) => state.UnsolicitedEvents);
        app.MapGet("stand-in/robot/heartbeats", (SuiteState state) => state.Heartbeats);
    }

    public sealed record LabwareFile(string FileName, string FileContent);
}
