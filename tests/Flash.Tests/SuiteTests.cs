/*
 * Tests the instrument's Suite connection and synchronization against a SuiteServer app that
 * InitializeAsync starts on a port the OS chooses. xUnit creates a new instance for each test, so
 * each test gets its own server with fresh recorded requests, plus a background loop that keeps
 * writing a fixed token into the token store. A test points the instrument at the server by
 * replacing ConnectionSetting. It then polls with WaitUntil for the connection state, the recorded
 * requests or a task status. DisposeAsync points the instrument back at the shipped URL and stops
 * the server. It waits until the instrument reports it is disconnected, and only then stops the
 * token loop.
 */
using Flash.Connectors.SuiteConnector.Abstractions.Api.RegisterInstrument;
using Flash.DataModel.Database.Enums;
using Flash.DataModel.Suite;
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;
using Flash.NorvoLio.Client.Services.Interfaces;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Storages.Entities.Bridges;
using Flash.Storages.Entities.Repositories.Interfaces;
using Flash.Storages.MicroplateStore.Abstractions;
using Flash.Configuration;
using Flash.Configuration.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using SuiteServer;
using System.Net;
using System.Text;
using Flash.NorvoLio.Client.Dtos;
using Newtonsoft.Json.Linq;

namespace Flash.Tests;

/// <summary>
/// The instrument's Suite connection and synchronization against the Suite stand-in on 127.0.0.1.
/// NorvoLio does not answer here: the instrument is given its token as if NorvoLio had issued it.
/// </summary>
[Collection(FlashHostCollection.Name)]
public sealed class SuiteTests : IAsyncLifetime
{
    /// <summary>
    /// Fixed token JSON valid for 3600 seconds, stored over and over by KeepTokenAsync.
    /// </summary>
    private const string Token = "{\"access_token\":\"suite-tests\",\"expires_in\":3600}";
    /// <summary>
    /// Upper bound for each WaitUntil.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(40);

    private readonly FlashHost _host;
    private readonly ISoftwareSuiteConfiguration _suiteConfiguration;
    private readonly ISuiteConnectionStatusService _connectionStatus;
    private readonly string _shippedUrl;
    private readonly CancellationTokenSource _stop = new();
    private WebApplication _suite;
    private string _suiteUrl;
    private Task _tokenKeeper;

    public SuiteTests(FlashHost host)
    {
        _host = host;
        _suiteConfiguration = Services.GetRequiredService<ISoftwareSuiteConfiguration>();
        _connectionStatus = Services.GetRequiredService<ISuiteConnectionStatusService>();
        // Captured at construction so that DisposeAsync can point the instrument back there.
        _shippedUrl = _suiteConfiguration.Url;
    }

    private IServiceProvider Services => _host.App.Services;

    /// <summary>
    /// Requests recorded by the local Suite server, used to check what the instrument sent.
    /// </summary>
    private IReadOnlyCollection<RecordedRequest> SuiteRequests => _suite.Services.GetRequiredService<SuiteState>().Requests;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port; the real address is read from the server's
        // features once it has started.
        _suite = SuiteServerApp.Create(new[] { "--urls", "http://127.0.0.1:0" });
        await _suite.StartAsync();
        string address = _suite.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        _suiteUrl = $"{address}/instrument/v1/";
        // Started without awaiting; DisposeAsync awaits it after cancelling.
        _tokenKeeper = KeepTokenAsync(_stop.Token);
    }

    public async Task DisposeAsync()
    {
        // The instrument is pointed away first, so disconnection can be observed while the token
        // is still kept.
        PointInstrumentAt(_shippedUrl);
        await _suite.DisposeAsync();
        await WaitUntil(() => !_connectionStatus.IsConnected, "disconnected from the stand-in");
        _stop.Cancel();
        await _tokenKeeper;
    }

    [Fact]
    public async Task ConnectionGoesToConnectedWithTheStandInAndToDisconnectedWithoutIt()
    {
        PointInstrumentAt(_suiteUrl);
        await WaitUntil(() => _connectionStatus.IsConnected, "connected");
        // The test-connection call must carry the instrumentid header of the simulated instrument,
        // sim-0001.
        Assert.Contains(SuiteRequests, r => r.Path == "/instrument/v1/test-connection"
                                            && r.Headers.TryGetValue("instrumentid", out string id) && id == "sim-0001");

        // Stopping the server makes the instrument's connection checks fail, so its state has to
        // go to disconnected.
        await _suite.StopAsync();
        await WaitUntil(() => !_connectionStatus.IsConnected, "disconnected");
        Assert.Contains("Suite Connection Worker - connection state changed", await ReadLog());
    }

    [Fact]
    public async Task AQueuedLabwareTaskReachesTheStandInAndIsMarkedDone()
    {
        PointInstrumentAt(_suiteUrl);
        await WaitUntil(() => _connectionStatus.IsConnected, "connected");
        // Baseline count, so only downloads made after the task is queued count.
        int downloadsBefore = LabwareDownloads();

        var task = await Services.GetRequiredService<IRepositoryBridge>()
            .AssureOneSynchronizationTaskInRepository(SynchronizationActivityEnum.GetLabwareFiles);

        // Waits both for a new labware download and for the task to leave Queued; its status is
        // then expected to be Suite_InProgress.
        await WaitUntil(() => LabwareDownloads() > downloadsBefore && TaskStatus(task.Id) != SynchronizationStatusEnum.Queued, "task done");
        Assert.Equal(SynchronizationStatusEnum.Suite_InProgress, TaskStatus(task.Id));
        // The downloaded labware must produce a microplate reference of type NP96 for this
        // barcode.
        Assert.Equal("NP96", Services.GetRequiredService<IMicroplateReferenceRepository>()
            .GetFirstOrNull("0196" + new string('0', 22))?.PlateType);
    }

    [Fact]
    public async Task SimulationHostIsAnsweredByTheSimulationServicesAndAnyOtherByTheSuite()
    {
        var cacheService = Services.GetRequiredService<ICacheService>();
        ApplicationSettingsConfigJson shipped = cacheService.GetApplicationSettingsConfigJson();
        // A clone is changed so that the cached shipped object stays intact and can be put back in
        // finally.
        var withoutSimulation = shipped.Clone<ApplicationSettingsConfigJson>();
        withoutSimulation.SoftwareSuite.Simulation = false;
        cacheService.SetConfigCacheItem(ConfigCacheKey.ApplicationSettings, withoutSimulation);
        try
        {
            var request = new RegisterInstrumentRequest
                { DeviceName = "tests", SerialNumber = "SIM-0001", ControlSoftwareVersion = "1.0", InstrumentVersion = "1.0" };

            // A URL with the host simulation turns SimulationMode on, and registration succeeds
            // without reaching the local server.
            PointInstrumentAt("https://simulation:5443/instrument/v1/");
            Assert.True(_suiteConfiguration.SimulationMode);
            Assert.True(await Services.GetRequiredService<IRegisterInstrumentApiService>().RegisterInstrumentAsync(request));

            // With the local URL SimulationMode is off, and the registration must arrive there
            // with the deviceName header.
            PointInstrumentAt(_suiteUrl);
            Assert.False(_suiteConfiguration.SimulationMode);
            Assert.True(await Services.GetRequiredService<IRegisterInstrumentApiService>().RegisterInstrumentAsync(request));
            Assert.Contains(SuiteRequests, r => r.Path == "/instrument/v1/register" && r.Headers["deviceName"] == "tests");
        }
        finally
        {
            cacheService.SetConfigCacheItem(ConfigCacheKey.ApplicationSettings, shipped);
        }
    }

    [Fact]
    public async Task APlateUploadedThroughTheSuiteControllerReachesSuiteAndItsBarcodeIsThenTaken()
    {
        PointInstrumentAt(_suiteUrl);
        await WaitUntil(() => _connectionStatus.IsConnected, "connected");
        var token = Assert.IsType<TokenGrantedResult<TokenResponse>>(await Services.GetRequiredService<ILocalTokenService>()
            .GetUserAccessTokenAsync("DPCRService", "Service-1234")).Value.AccessToken;

        using var upload = _host.Request(HttpMethod.Post, "api/suite/plates/upload", token);
        upload.Content = new StringContent("{\"barcode\":\"SUITE-TESTS-1\",\"name\":\"tests\",\"plateType\":\"NP96\",\"dpcrRunSteps\":[{\"index\":0,\"velocityProfile\":\"default\"}]}", Encoding.UTF8, "application/json");
        using var uploaded = await _host.Client.SendAsync(upload);
        Assert.Equal(HttpStatusCode.OK, uploaded.StatusCode);
        // The local server must have stored a plate with the uploaded barcode.
        Assert.Contains(_suite.Services.GetRequiredService<SuiteState>().Plates.Values, p => (string)p["barcode"] == "SUITE-TESTS-1");

        // After the upload this barcode counts as taken, while an unused one stays free.
        Assert.False(await BarcodeIsFreeAsync("SUITE-TESTS-1", token));
        Assert.True(await BarcodeIsFreeAsync("SUITE-TESTS-2", token));
    }

    private async Task<bool> BarcodeIsFreeAsync(string barcode, string token)
    {
        using var request = _host.Request(HttpMethod.Post, "api/suite/plate-ext/validatebarcode", token);
        // The barcode is sent as a form field name with an empty value; the answer's boolean
        // payload is returned.
        request.Content = new FormUrlEncodedContent(new Dictionary<string, string> { [barcode] = string.Empty });
        using var response = await _host.Client.SendAsync(request);
        return JObject.Parse(await response.Content.ReadAsStringAsync()).Value<bool>("payload");
    }

    private void PointInstrumentAt(string url)
    {
        // Replaces the whole settings object, with only Url set.
        _suiteConfiguration.ConnectionSetting = new SuiteConnectionSettings { Url = url };
    }

    private int LabwareDownloads() => SuiteRequests.Count(r => r.Path == "/instrument/v1/labware-files");

    private SynchronizationStatusEnum TaskStatus(int id)
    {
        // A scope is created to resolve the repository, and the call blocks on .Result.
        using var scope = Services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<ISynchronizationTaskRepository>()
            .GetSynchronizationTasksByIdAsync(new[] { id }).Result.Single().SynchronizationStatus;
    }

    private static async Task WaitUntil(Func<bool> condition, string what)
    {
        DateTime deadline = DateTime.UtcNow + Timeout;
        while (!condition())
        {
            // After the deadline the assertion fails with the description; otherwise it checks
            // again every 200 ms.
            Assert.True(DateTime.UtcNow < deadline, $"timed out waiting for: {what}");
            await Task.Delay(200);
        }
    }

    // the instrument holds its token throughout (a connection state change drops it)
    private async Task KeepTokenAsync(CancellationToken cancellationToken)
    {
        var tokenStore = Services.GetRequiredService<ITokenStore>();
        while (!cancellationToken.IsCancellationRequested)
        {
            tokenStore.StoreAuthDetails(Token);
            // CancellationToken.None keeps Delay from throwing on cancellation, so the loop ends
            // at its next check and the awaited task completes normally.
            await Task.Delay(100, CancellationToken.None);
        }
    }

    private async Task<string> ReadLog()
    {
        // FileShare.ReadWrite allows reading while the logger keeps the file open.
        await using var stream = new FileStream(Path.Combine(_host.LogDirectory, "Flash.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }
}
