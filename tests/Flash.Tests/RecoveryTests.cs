using System.Net;
using System.Runtime.CompilerServices;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.Modules;
using Flash.DataModel.Service;
using Flash.Features.Business.InternalReporting.Core;
using Flash.Storages.Cache.Abstractions;
using Flash.UIService;
using Microsoft.AspNetCore.Builder;
using Flash.Features.Business.HardwareStatistics.Abstractions;
using Flash.Features.LowLevel.InstrumentBuilder.Abstractions;
using Flash.Features.LowLevel.InstrumentBuilder.Core;
using Flash.Features.Business.Maintenance.ErrorClearing.Abstractions;
using Flash.Features.Business.Maintenance.ErrorClearing.Abstractions.Dto;
using Flash.Module.Common.States;
using Microsoft.Extensions.DependencyInjection;

namespace Flash.Tests;

/// <summary>
/// Error clearing, recovery and restart, through the services the start registers.
/// </summary>
[Collection(FlashHostCollection.Name)]
public class RecoveryTests
{
    private readonly FlashHost _host;

    public RecoveryTests(FlashHost host)
    {
        _host = host;
    }

    /// <summary>
    /// A second instrument built from the shipped settings, whose modules no other test touches.
    /// </summary>
    private IInstrumentModules BuildInstrument()
    {
        // Its own selector of thermocycler statistics: the host's already holds the shipped thermocycler.
        var selectorType = typeof(IThermocyclerStatisticsServiceSelector).Assembly
            .GetType("Flash.Features.Business.HardwareStatistics.Core.ThermocyclerStatisticsServiceSelector")!;
        // The selector type is found by its full name in the abstractions' assembly and created
        // with the host's services.
        var selector = ActivatorUtilities.CreateInstance(_host.App.Services, selectorType);
        // The new selector is passed as an extra constructor argument; the builder's other
        // dependencies come from the host.
        var builder = ActivatorUtilities.CreateInstance<InstrumentBuilder>(_host.App.Services, selector);
        // The builder itself is returned as the instrument's modules once Build has run.
        builder.Build();
        return builder;
    }

    [Fact]
    public void ErrorClearingClearsAFaultedModuleAndHomesIt()
    {
        var imager = BuildInstrument().Imager;
        // Setting a fault makes the module faulted. Clearing returns true, resets ErrorCode to Ok
        // and homes the module to Ready.
        imager.SetFault(ServiceResponseCode.ImagerError);
        Assert.True(imager.IsFaulted);

        Assert.True(Get<IErrorClearingService>().ClearErrorsAndHome(imager));

        Assert.False(imager.IsFaulted);
        Assert.Equal(ServiceResponseCode.Ok, imager.ErrorCode);
        Assert.Equal(ModuleState.Ready, imager.CurrentState);
    }

    [Fact]
    public void ErrorClearingOfAModuleWithOnlyATemporaryErrorResetsItWithoutHoming()
    {
        var scanner = BuildInstrument().BarcodeScanner;
        var state = scanner.CurrentState;
        // Only a temporary error is set: clearing resets it to Ok and leaves the state as it was,
        // so no homing took place.
        scanner.SetTemporaryError(ServiceResponseCode.BarcodeUnreadable);

        Assert.True(Get<IErrorClearingService>().ClearErrorsAndHome(scanner));

        Assert.Equal(ServiceResponseCode.Ok, scanner.TemporaryError);
        Assert.Equal(state, scanner.CurrentState);
    }

    [Fact]
    public void AFaultedModuleIsReportedInTheErrorNotification()
    {
        var instrument = BuildInstrument();
        // Hardware info over the new instrument, so the notification looks at its modules and not
        // the host's.
        IHardwareInfo hardware = new InstrumentHardwareInfo(instrument, Get<ICacheService>());
        var notification = ActivatorUtilities.CreateInstance<FlashErrorNotification>(_host.App.Services, hardware);
        // No ImagerError before the fault and one after it: the notification reads the modules'
        // state on each call.
        Assert.DoesNotContain(notification.GetErrorNotification(), error => error.Code == ServiceResponseCode.ImagerError);

        instrument.Imager.SetFault(ServiceResponseCode.ImagerError);

        Assert.Contains(notification.GetErrorNotification(), error => error.Code == ServiceResponseCode.ImagerError);
    }

    [Fact]
    public async Task RestartAsksTheServiceManagerToRestartTheService()
    {
        string log = Path.Combine(AppContext.BaseDirectory, "systemctl-stand-in.log");
        File.Delete(log);
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", StandInsDirectory() + Path.PathSeparator + path);
        try
        {
            using var response = await _host.Client.SendAsync(_host.Request(HttpMethod.Post, "api/update/restart"));

            // The whole JSON body is compared: payload true with code 0.
            Assert.Equal("{\"payload\":true,\"code\":0}", await response.Content.ReadAsStringAsync());
            Assert.Equal("systemctl --no-block restart flash", File.ReadAllText(log).Trim());
        }
        finally
        {
            // PATH is process-wide, so it is put back even when an assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
            File.Delete(log);
        }
    }

    [Fact]
    public async Task RecoveryStatusAnswersAnonymously()
    {
        using var response = await _host.Client.SendAsync(_host.Request(HttpMethod.Get, "api/recovery/status"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("\"recoveryFailed\":false", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task TheStartInitializesTheInstrumentOnceTheHostRunsAndShutsItDownOnStopping()
    {
        // Declared before the app, so it is disposed after the app has stopped and restores the
        // files the program wrote.
        using var config = new ConfigFilesRestorer();
        await using (WebApplication app = await StartProgramAsync(config))
        {
            var hardware = app.Services.GetRequiredService<IHardwareInfo>();
            // After the start: the hand is Idle, the single drawer is IdleRetracted, no module is
            // faulted and recovery has not failed.
            Assert.Equal(ModuleState.Idle, hardware.HandModule.CurrentState);
            Assert.Equal(DrawerModuleState.IdleRetracted, Assert.Single(hardware.DrawerModules).CurrentState);
            Assert.DoesNotContain(hardware.AllModules, module => module.IsFaulted);
            Assert.False(app.Services.GetRequiredService<RecoveryStateData>().RecoveryFailed);
            await app.StopAsync();
        }

        // Read after disposal: the program logs to the host's shared log file.
        Assert.Contains("Shutting down finished", await ReadShared(LogPath));
    }

    [Fact]
    public async Task AFaultThatNeedsARestartIsAnsweredAsSuchAndClearedOnlyBeforeTheRestart()
    {
        using var config = new ConfigFilesRestorer();
        await using WebApplication app = await StartProgramAsync(config);
        var cycler = Assert.Single(app.Services.GetRequiredService<IHardwareInfo>().ThermoCyclerModules);
        // TemperatureControllerFailure is a fault that needs a restart.
        cycler.SetFault(ServiceResponseCode.TemperatureControllerFailure);
        var handler = app.Services.GetRequiredService<IErrorClearingRequestHandler>();

        Assert.False(handler.CanBeClearedWithoutRestart());
        // Clearing without a restart fails, clears nothing, reports the cycler with its error code
        // as uncleared and leaves it faulted.
        var result = handler.ClearAllModulesErrorsWithoutRestart();

        Assert.False(result.ClearingSuccessful);
        Assert.Empty(result.ModulesWithClearedErrors);
        Assert.Equal(new ModuleError(cycler.Name, (int)ServiceResponseCode.TemperatureControllerFailure), Assert.Single(result.ModulesWithUnclearedErrors));
        Assert.True(cycler.IsFaulted);

        // Clearing before the restart clears the fault without homing (and saves the cleared latching error).
        Assert.True(handler.ClearAllModulesErrors().ClearingSuccessful);
        Assert.False(cycler.IsFaulted);
        await app.StopAsync();
    }

    [Fact]
    public async Task ClearingWithoutRestartHomesTheFaultedModuleReturnsThePlateLeftInItAndRescans()
    {
        using var config = new ConfigFilesRestorer();
        await using WebApplication app = await StartProgramAsync(config);
        using var hub = await HubClient.ConnectAsync(app);
        var cycler = Assert.Single(app.Services.GetRequiredService<IHardwareInfo>().ThermoCyclerModules);
        // Cycler1 holds a plate whose barcode is empty.
        config.SetPlates("Cycler1", ""); // a plate without a readable barcode: nothing to link to Suite
        cycler.SetFault(ServiceResponseCode.CyclerDriverError);
        // Counted before and after clearing, because the shared log also holds earlier programs'
        // lines; a higher count shows the plate was stored into drawer slot 0.
        const string storedToAFreeSlot = "Store plate to Module: Drawer, Slot: 0";
        int storedBefore = CountOccurrences(await ReadShared(LogPath), storedToAFreeSlot);

        var result = app.Services.GetRequiredService<IErrorClearingRequestHandler>().ClearAllModulesErrorsWithoutRestart();

        Assert.True(result.ClearingSuccessful);
        Assert.Equal(new ModuleError(cycler.Name, (int)ServiceResponseCode.CyclerDriverError), Assert.Single(result.ModulesWithClearedErrors));
        // Besides clearing, the plates left in modules were brought out and the barcodes were
        // scanned again.
        Assert.True(result.EscapingPlatesSuccessful);
        Assert.True(result.ScanningBarcodesSuccessful);
        Assert.False(cycler.IsFaulted);
        Assert.True(CountOccurrences(await ReadShared(LogPath), storedToAFreeSlot) > storedBefore);
        // Waits for the barcode scanning step's state-1 message; the cycler's own step message
        // must be among those received up to then.
        string messages = await hub.ReceiveUntilAsync("\"Step\":\"BarcodeScanning\",\"ModuleName\":null,\"State\":1");
        Assert.Contains($"\"Step\":\"{cycler.Name}\",\"ModuleName\":\"{cycler.Name}\",\"State\":1", messages);
        await app.StopAsync();
    }

    /// <summary>
    /// The host's log directory, which a program started by a test also writes to.
    /// </summary>
    private string LogPath => Path.Combine(_host.LogDirectory, "Flash.log");

    /// <summary>
    /// A second program, started as Main starts it (its own instrument, which no other test touches), once its
    /// initialization and its scan of the (emptied) drawer have finished: no plate of it is linked to Suite and its hand
    /// does not move after it stops.
    /// </summary>
    private async Task<WebApplication> StartProgramAsync(ConfigFilesRestorer config)
    {
        // All four Drawer1 slots are emptied before the start.
        config.SetPlates("Drawer1", null, null, null, null);
        const string finished = "Application initializer finished";
        // The log already holds this line from earlier starts, so the count from before is what
        // the loop waits to see grow.
        int finishedBefore = CountOccurrences(await ReadShared(LogPath), finished);
        // Port 0 lets the system choose a free port; HubClient reads the bound address from the
        // server.
        WebApplication app = Program.CreateApplication(new[] { "--urls", "http://127.0.0.1:0" });
        Program.Start(app);
        await app.StartAsync();
        // Polls every 200 ms for up to 60 s. When the deadline passes, the method goes on without
        // failing.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (CountOccurrences(await ReadShared(LogPath), finished) == finishedBefore && DateTime.UtcNow < deadline)
        {
            await Task.Delay(200);
        }

        using var hub = await HubClient.ConnectAsync(app);
        // Then waits for drawer 0's scan to be reported done over the hub.
        await hub.ReceiveUntilAsync("{\"IsDone\":true,\"DrawerID\":0},\"Topic\":\"ScanBarcodeOperation\"");
        return app;
    }

    /// <summary>
    /// Splitting gives one more piece than there are matches, e.g. "xAyA" split on "A" gives 3
    /// pieces, so 2.
    /// </summary>
    private static int CountOccurrences(string text, string value) => text.Split(value).Length - 1;

    private static async Task<string> ReadShared(string path)
    {
        // FileShare.ReadWrite lets the file be read while the program still has it open for
        // writing.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }

    /// <summary>
    /// CallerFilePath is filled in at compile time with this source file's path; the stubs lie two
    /// folders above it.
    /// </summary>
    private static string StandInsDirectory([CallerFilePath] string testFile = null) =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(testFile)!, "../../stubs/ServiceManager"));

    private T Get<T>() => _host.App.Services.GetRequiredService<T>();
}

/// <summary>
/// Puts back the settings files a started program writes (a fault saves the module's latching error and error count)
/// and the simulated plates a test places.
/// </summary>
internal sealed class ConfigFilesRestorer : IDisposable
{
    private static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "Config");
    /// <summary>
    /// Every JSON file in Config is kept as bytes when the object is created.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = Directory.GetFiles(Folder, "*.json").ToDictionary(f => f, File.ReadAllBytes);

    /// <summary>
    /// Replaces the device's whole array with the given barcodes; a null barcode becomes a JSON
    /// null.
    /// </summary>
    public void SetPlates(string device, params string[] barcodes)
    {
        string path = Path.Combine(Folder, "Simulation.json");
        var simulation = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path));
        simulation["Plates"]![device] = new Newtonsoft.Json.Linq.JArray(barcodes);
        File.WriteAllText(path, simulation.ToString());
    }

    public void Dispose()
    {
        // Only files whose bytes now differ are written back. A file created after construction is
        // left in place.
        foreach (var (path, content) in _files.Where(f => !File.ReadAllBytes(f.Key).SequenceEqual(f.Value)))
        {
            File.WriteAllBytes(path, content);
        }
    }
}

/// <summary>
/// A UI of the program: a SignalR client of its hub (JSON protocol over a WebSocket) that keeps what it receives.
/// </summary>
internal sealed class HubClient : IDisposable
{
    private readonly System.Net.WebSockets.ClientWebSocket _socket = new();
    private readonly System.Text.StringBuilder _received = new();

    public static async Task<HubClient> ConnectAsync(WebApplication app)
    {
        var client = new HubClient();
        var address = new Uri(app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features
            .Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!.Addresses.First());
        await client._socket.ConnectAsync(new Uri($"ws://{address.Authority}{Program.HubRoute}"), CancellationToken.None);
        // SignalR handshake: the JSON protocol, version 1, ending with the 0x1E record separator.
        await client._socket.SendAsync("{\"protocol\":\"json\",\"version\":1}\u001e"u8.ToArray(),
            System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None);
        // the hub's OnConnected sends the first message: from then on the connection gets what is sent to all
        await client.ReceiveUntilAsync("ApiMessageBusMessageReceived");
        return client;
    }

    /// <summary>
    /// What it has received once a message holds the text (or after 30 s).
    /// </summary>
    public async Task<string> ReceiveUntilAsync(string text)
    {
        // After 30 s the receive is cancelled; the exception is swallowed and the loop ends
        // through IsCancellationRequested.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var buffer = new byte[8192];
        // The text is searched for in everything received since connecting, so a match that
        // arrived earlier returns at once.
        while (!_received.ToString().Contains(text) && !timeout.IsCancellationRequested)
        {
            try
            {
                var frame = await _socket.ReceiveAsync(buffer, timeout.Token);
                // Each frame is decoded on its own and appended.
                _received.Append(System.Text.Encoding.UTF8.GetString(buffer, 0, frame.Count));
            }
            catch (OperationCanceledException)
            {
            }
        }

        // Returns everything since connecting, not only what arrived during this call.
        return _received.ToString();
    }

    public void Dispose() => _socket.Dispose();
}
