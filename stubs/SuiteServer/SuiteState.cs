/*
 * Keeps in memory the requests handed to RecordAsync, the plates, labware files and robot queues;
 * labware files start as the folder's *.json files, keyed by file name.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace SuiteServer;

/// <summary>
/// What the stand-in was sent: every request, the plates, the labware files, the queued lab automation commands and
/// what the instrument answered to them (acknowledgements, unsolicited events, heartbeats).
/// </summary>
public sealed class SuiteState
{
    private readonly ConcurrentQueue<RecordedRequest> _requests = new();

    public SuiteState(string labwareFolder)
    {
        if (Directory.Exists(labwareFolder))
        {
            foreach (string file in Directory.GetFiles(labwareFolder, "*.json"))
            {
                LabwareFiles[Path.GetFileName(file)] = File.ReadAllText(file);
            }
        }
    }

    public IReadOnlyCollection<RecordedRequest> Requests => _requests.ToArray();

    public ConcurrentDictionary<string, JsonObject> Plates { get; } = new(StringComparer.OrdinalIgnoreCase);

    public ConcurrentDictionary<string, string> LabwareFiles { get; } = new();

    public ConcurrentQueue<JsonObject> Commands { get; } = new();

    public ConcurrentQueue<JsonObject> Acknowledgements { get; } = new();

    public ConcurrentQueue<JsonObject> UnsolicitedEvents { get; } = new();

    public ConcurrentQueue<JsonObject> Heartbeats { get; } = new();

    public async Task RecordAsync(HttpRequest request)
    {
        string body = string.Empty;
        if (request.HasFormContentType)
        {
            IFormCollection form = await request.ReadFormAsync();
            body = string.Join("&", form.Select(f => $"{f.Key}={f.Value}")
                .Concat(form.Files.Select(f => $"{f.Name}:{f.FileName}:{f.Length} bytes")));
        }
        else if (request.ContentLength is > 0 || request.Headers.TransferEncoding.Count > 0)
        {
            request.EnableBuffering();
            body = await new StreamReader(request.Body).ReadToEndAsync();
            request.Body.Position = 0;
        }

        _requests.Enqueue(new RecordedRequest(request.Method, request.Path + request.QueryString,
            request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase), body));
    }
}

public sealed record RecordedRequest(string Method, string Path, IReadOnlyDictionary<string, string> Headers, string Body);
