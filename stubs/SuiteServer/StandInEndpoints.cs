using System.Text.Json.Nodes;

namespace SuiteServer;

/// <summary>
/// The stand-in's own calls (not Suite's): what it received, and the labware files and robot commands to hand out.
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
    }

    public sealed record LabwareFile(string FileName, string FileContent);
}
