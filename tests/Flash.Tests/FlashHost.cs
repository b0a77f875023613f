/*
 * Starts the real application once for the test collection, on a loopback port chosen by the OS,
 * and shares its services with the tests along with an HttpClient aimed at it. xUnit calls
 * InitializeAsync before the collection's first test and DisposeAsync after its last.
 */
using System.Net.Http.Headers;
using Flash.UIService;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Flash.Tests;

/// <summary>
/// The program's own host, started as Program starts it, on a free 127.0.0.1 port.
/// </summary>
public sealed class FlashHost : IAsyncLifetime
{
    public const string RandomCode = "tests-flash-random-code-0123456789-abcdefghij";

    public WebApplication App { get; private set; }

    public HttpClient Client { get; private set; }

    public string LogDirectory => Path.Combine(AppContext.BaseDirectory, "Logs");

    public async Task InitializeAsync()
    {
        // Set before CreateApplication so the start can read it from the environment.
        Environment.SetEnvironmentVariable("FLASH_RANDOM_CODE", RandomCode);
        // Port 0 lets the OS pick a free port, and the real address is read from the server after
        // StartAsync.
        App = Program.CreateApplication(new[] { "--urls", "http://127.0.0.1:0" });
        await App.StartAsync();
        string address = App.Services.GetService(typeof(IServer)) is IServer server
            ? server.Features.Get<IServerAddressesFeature>()!.Addresses.First()
            : throw new InvalidOperationException("no server");
        Client = new HttpClient { BaseAddress = new Uri(address) };
    }

    /// <summary>
    /// Without a token no Authorization header is added, which is how the tests send anonymous
    /// requests.
    /// </summary>
    public HttpRequestMessage Request(HttpMethod method, string path, string token = null)
    {
        var request = new HttpRequestMessage(method, path);
        if (token != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return request;
    }

    public async Task DisposeAsync()
    {
        // Client can still be null if the start threw before it was assigned.
        Client?.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
    }
}

/// <summary>
/// Test classes marked with this collection name share the single FlashHost, and xUnit does not run
/// them in parallel with one another.
/// </summary>
[CollectionDefinition(Name)]
public sealed class FlashHostCollection : ICollectionFixture<FlashHost>
{
    public const string Name = "flash host";
}
