/*
 * Checks against the shared host that the SignalR negotiate endpoint at /hubs/flash answers
 * without caching and that log4net writes the request, tagged as web API, into Flash.log.
 */
using System.Net;

namespace Flash.Tests;

[Collection(FlashHostCollection.Name)]
public class StartTests
{
    private readonly FlashHost _host;

    public StartTests(FlashHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task HubNegotiateAnswersAndTheRequestIsLoggedThroughLog4net()
    {
        using var response = await _host.Client.SendAsync(
            _host.Request(HttpMethod.Post, "/hubs/flash/negotiate?negotiateVersion=1"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("connectionToken", await response.Content.ReadAsStringAsync());
        // The negotiate answer must carry Cache-Control: no-store.
        Assert.True(response.Headers.CacheControl!.NoStore);

        string log = await ReadShared(Path.Combine(_host.LogDirectory, "Flash.log"));
        Assert.Contains("[WEBAPI]", log);
        Assert.Contains("POST /hubs/flash/negotiate", log);
    }

    private static async Task<string> ReadShared(string path)
    {
        // FileShare.ReadWrite lets the file be read while the logger still holds it open for
        // writing.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }
}
