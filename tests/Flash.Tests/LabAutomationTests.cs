/*
 * Checks how robot commands from Suite become acknowledgements in lab automation. Some tests feed
 * a command straight to ILabAutomationService through RunAsync. Others start an in-process
 * SuiteServer web app on a loopback port and point the shared Suite connection settings at it.
 * They then queue commands over HTTP and inspect what the app recorded. Every test shares one
 * FlashHost through the collection, so any test that changes settings, booking, plates or the
 * connection puts them back in a finally block. ReadyDrawer first brings the single drawer to
 * IdleRetracted. KeepTokenAsync keeps a token stored while connected and is cancelled only after
 * the disconnection has been observed.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Configuration;
using Flash.DataModel.Modules;
using Flash.DataModel.Suite;
using Flash.Features.Business.LabAutomation.Abstractions;
using Flash.Features.Business.LabAutomation.Abstractions.Commands;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.RunExperiment;
using Flash.Features.Business.LabAutomation.Abstractions.Models;
using Flash.Features.Business.LabAutomation.Core.Workers;
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;
using Flash.Module.Drawer;
using Flash.NorvoLio.Client.Dtos;
using Flash.NorvoLio.Client.Services.Interfaces;
using Flash.Storages.PlateStore.Abstractions;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SuiteServer;

namespace Flash.Tests;

/// <summary>
/// Lab automation: commands of Suite's robot queue (the Suite stand-in) run through MediatR and acknowledged,
/// and the booking endpoint.
/// </summary>
[Collection(FlashHostCollection.Name)]
public sealed class LabAutomationTests
{
    private readonly FlashHost _host;

    public LabAutomationTests(FlashHost host)
    {
        _host = host;
    }

    private IServiceProvider Services => _host.App.Services;

    /// <summary>
    /// Single() throws unless the host has exactly one drawer module, and every test here relies on
    /// that.
    /// </summary>
    private string DrawerName => Services.GetRequiredService<IHardwareInfo>().DrawerModules.Single().Name;

    [Fact]
    public void AnEmptyReplyEqualsTheEmptyCommandAndACommandBecomesItsHandlersRequest()
    {
        // Deserializing "{}" must give a command that == treats as equal to EmptyObject(); the
        // worker relies on this to tell a reply with no command apart from a real one.
        Assert.True(JsonConvert.DeserializeObject<NextCommandResult>("{}") == NextCommandResult.EmptyObject());

        const string json = "{\"id\":\"5b0c8e4a-3f7e-4c55-9d0a-4a1f0c9b7d21\",\"type\":\"RUN_EXPERIMENT\","
                            + "\"payload\":{\"drawerName\":\"Drawer1\",\"plateId\":\"9f1e2d3c-0000-4000-8000-000000000001\",\"slotId\":2}}";
        var command = JsonConvert.DeserializeObject<NextCommandResult>(json);
        // Two separate deserializations of the same JSON must compare equal under Equals, and a
        // real command must differ from the empty one.
        Assert.Equal(JsonConvert.DeserializeObject<NextCommandResult>(json), command);
        Assert.NotEqual(NextCommandResult.EmptyObject(), command);

        // To<T> maps the outer id and type onto CommandId and Type and the nested payload fields
        // onto DrawerName, PlateId and SlotId, so slotId 2 in the JSON becomes SlotId 2.
        var payload = command.To<RunExperimentCommandPayload>();
        Assert.Equal((command.Id, "RUN_EXPERIMENT", "Drawer1", 2), (payload.CommandId, payload.Type, payload.DrawerName, payload.SlotId));
        Assert.Equal(Guid.Parse("9f1e2d3c-0000-4000-8000-000000000001"), payload.PlateId);
    }

    [Fact]
    public async Task TheWorkersFetchRobotCommandsFromSuiteAcknowledgeThemAndSendTheBookingInTheHeartbeat()
    {
        IDrawerModule drawer = ReadyDrawer();
        var suiteConfiguration = Services.GetRequiredService<ISoftwareSuiteConfiguration>();
        var connectionStatus = Services.GetRequiredService<ISuiteConnectionStatusService>();
        // The test swaps LabAutomation on this settings object at the start and assigns
        // shippedSettings back in finally.
        ApplicationSettingsConfigJson settings = Services.GetRequiredService<ICacheService>().GetApplicationSettingsConfigJson();
        LabAutomationSettings shippedSettings = settings.LabAutomation;
        var worker = Services.GetRequiredService<LabAutomationWorker>();
        var heartBeatWorker = Services.GetRequiredService<LabAutomationHeartBeatWorker>();
        string shippedUrl = suiteConfiguration.Url;
        // Port 0 makes the OS pick a free port, so the real address is read from
        // IServerAddressesFeature only after StartAsync.
        await using WebApplication suite = SuiteServerApp.Create(new[] { "--urls", "http://127.0.0.1:0" });
        await suite.StartAsync();
        string address = suite.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // SuiteState holds the acknowledgements and heartbeats that the SuiteServer app received,
        // in arrival order.
        SuiteState received = suite.Services.GetRequiredService<SuiteState>();
        using var stop = new CancellationTokenSource();
        // The token loop is started before the URL change, because a connection state change drops
        // the stored token.
        Task tokenKeeper = KeepTokenAsync(stop.Token);
        // Assigning a new URL makes the instrument connect to the local app; the "/instrument/v1/"
        // suffix is the base path that the app serves.
        suiteConfiguration.ConnectionSetting = new SuiteConnectionSettings { Url = $"{address}/instrument/v1/" };
        try
        {
            await WaitUntil(() => connectionStatus.IsConnected);
            // One-second intervals keep each worker round short, so queued commands and heartbeats
            // show up well within WaitUntil's 40-second deadline.
            settings.LabAutomation = new LabAutomationSettings
                { Enable = true, DefaultWorkerWaitingTime = 1, HeartbeatIntervalInSeconds = 1, RepeatIntervalInSeconds = 1 };
            // The workers start only after the connection is up and lab automation is enabled in
            // the settings.
            worker.StartWorker();
            heartBeatWorker.StartWorker();

            Guid booking = await QueueAsync(address, "BOOK_DRAWER", DrawerName);
            // A drawer name that does not exist yields an acknowledgement with DRAWER_NOT_OPENED
            // and INVALID_MODULE_ID, not silence.
            Guid unknownDrawer = await QueueAsync(address, "OPEN_DRAWER", "NoSuchDrawer");
            await WaitUntil(() => received.Acknowledgements.Count == 2);
            // Indexing 0 and 1 assumes the worker handles and acknowledges commands in the order
            // they were queued.
            JsonObject[] acknowledgements = received.Acknowledgements.ToArray();
            Assert.Equal((booking.ToString(), Constants.EventType.DRAWER_BOOKED),
                ((string)acknowledgements[0]["commandId"], (string)acknowledgements[0]["acknowledgement"]!["eventType"]));
            Assert.Equal((unknownDrawer.ToString(), Constants.EventType.DRAWER_NOT_OPENED),
                ((string)acknowledgements[1]["commandId"], (string)acknowledgements[1]["acknowledgement"]!["eventType"]));
            // The acknowledgement's event is itself a JSON string, so it is parsed a second time
            // to read Reason.
            Assert.Equal(Constants.Reason.INVALID_MODULE_ID,
                JObject.Parse((string)acknowledgements[1]["acknowledgement"]!["event"]).Value<string>("Reason"));
            // Heartbeats report booking per drawer, keyed by the drawer's name; the wait ends once
            // any heartbeat shows this drawer booked.
            await WaitUntil(() => received.Heartbeats.Any(h => (bool)h["drawers"]![DrawerName]!["isBooked"]!));

            // with Suite connected, only a user holding LibraryTubePartialUnloading releases the booking
            string path = $"api/lab-automation/booking?drawerName={DrawerName}";
            // An Operator's release is refused inside an HTTP 200 response: payload false and code
            // BookReject, and the drawer stays booked.
            using var denied = await _host.Client.SendAsync(_host.Request(HttpMethod.Delete, path, await LocalTokenAsync("Operator", "Operator-1234")));
            Assert.Equal(HttpStatusCode.OK, denied.StatusCode);
            var refusal = JObject.Parse(await denied.Content.ReadAsStringAsync());
            Assert.False(refusal.Value<bool>("payload"));
            Assert.Equal((int)ServiceResponseCode.BookReject, refusal.Value<int>("code"));
            Assert.True(drawer.IsExternallyBooked);
            // The DPCRService user's release succeeds, and the drawer's external booking is
            // cleared.
            using var released = await _host.Client.SendAsync(_host.Request(HttpMethod.Delete, path, await LocalTokenAsync("DPCRService", "Service-1234")));
            Assert.Equal(HttpStatusCode.OK, released.StatusCode);
            Assert.True(JObject.Parse(await released.Content.ReadAsStringAsync()).Value<bool>("payload"));
            Assert.False(drawer.IsExternallyBooked);
        }
        finally
        {
            // Cleanup order matters: workers stop first, then settings and booking are restored,
            // then the connection is moved away.
            worker.StopWorker();
            heartBeatWorker.StopWorker();
            settings.LabAutomation = shippedSettings;
            drawer.ReleaseExternalBooking();
            await Task.Delay(1000); // a round in progress ends while the stand-in still answers
            suiteConfiguration.ConnectionSetting = new SuiteConnectionSettings { Url = shippedUrl };
            await suite.StopAsync();
            // The token keeper is cancelled only after the disconnection, so the token stays
            // present across the state change.
            await WaitUntil(() => !connectionStatus.IsConnected);
            stop.Cancel();
            await tokenKeeper;
        }
    }

    [Fact]
    public async Task TheDrawerCommandsFollowTheRobotsBookingAndTheDrawersState()
    {
        IDrawerModule drawer = ReadyDrawer();
        try
        {
            // Without a booking, drawer commands report NO_ACTIVE_BOOKING; OPEN_DRAWER puts it
            // under "Reason" and RUN_EXPERIMENT under "AbortReason".
            Assert.Equal(Constants.Reason.NO_ACTIVE_BOOKING, Reason(await RunAsync("OPEN_DRAWER", DrawerName), "Reason"));
            Assert.Equal(Constants.Reason.NO_ACTIVE_BOOKING, Reason(await RunAsync("RUN_EXPERIMENT", DrawerName), "AbortReason"));
            // BOOK_DRAWER for an unknown drawer gives no acknowledgement at all (null), unlike
            // OPEN_DRAWER in the worker test.
            Assert.Null(await RunAsync("BOOK_DRAWER", "NoSuchDrawer"));

            Assert.Equal(Constants.EventType.DRAWER_BOOKED, (await RunAsync("BOOK_DRAWER", DrawerName)).EventType);
            Assert.True(drawer.IsExternallyBooked);
            // CLOSE_DRAWER on an already retracted drawer still acknowledges DRAWER_CLOSED and
            // leaves it IdleRetracted.
            Assert.Equal(Constants.EventType.DRAWER_CLOSED, (await RunAsync("CLOSE_DRAWER", DrawerName)).EventType);
            Assert.Equal(DrawerModuleState.IdleRetracted, drawer.CurrentState);

            Assert.Equal(Constants.EventType.DRAWER_OPENED, (await RunAsync("OPEN_DRAWER", DrawerName)).EventType);
            Assert.Equal(DrawerModuleState.IdleEjected, drawer.CurrentState);
            Assert.Null(await RunAsync("BOOK_DRAWER", DrawerName)); // only a retracted drawer is booked
            // Slot 3 holds no plate in this test, so RUN_EXPERIMENT aborts with NO_PLATE before
            // any plate lookup.
            Assert.Equal(Constants.Reason.NO_PLATE, Reason(await RunAsync("RUN_EXPERIMENT", DrawerName, slotId: 3), "AbortReason"));

            Assert.Equal(Constants.EventType.DRAWER_BOOKING_RELEASED, (await RunAsync("RELEASE_DRAWER_BOOKING", DrawerName)).EventType);
            Assert.False(drawer.IsExternallyBooked);
            // Releasing an unknown drawer does produce an acknowledgement,
            // DRAWER_BOOKING_NOT_RELEASED, whereas an unhandled command type such as SHAKE_PLATE
            // gives null.
            Assert.Equal(Constants.EventType.DRAWER_BOOKING_NOT_RELEASED, (await RunAsync("RELEASE_DRAWER_BOOKING", "NoSuchDrawer")).EventType);
            Assert.Null(await RunAsync("SHAKE_PLATE", DrawerName));
        }
        finally
        {
            // The drawer is left unbooked and retracted so that later tests sharing the host find
            // it as ReadyDrawer expects.
            drawer.ReleaseExternalBooking();
            if (drawer.CurrentState == DrawerModuleState.IdleEjected)
            {
                drawer.Retract();
            }
        }
    }

    [Fact]
    public async Task ARunExperimentForAPlateSuiteDoesNotKnowIsAbortedAsIssueWithLinkingThePlate()
    {
        IDrawerModule drawer = ReadyDrawer();
        var suiteConfiguration = Services.GetRequiredService<ISoftwareSuiteConfiguration>();
        var connectionStatus = Services.GetRequiredService<ISuiteConnectionStatusService>();
        var plates = Services.GetRequiredService<IFlashPlateUpdateNotifier>();
        string shippedUrl = suiteConfiguration.Url;
        await using WebApplication suite = SuiteServerApp.Create(new[] { "--urls", "http://127.0.0.1:0" });
        await suite.StartAsync();
        string address = suite.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        using var stop = new CancellationTokenSource();
        Task tokenKeeper = KeepTokenAsync(stop.Token);
        suiteConfiguration.ConnectionSetting = new SuiteConnectionSettings { Url = $"{address}/instrument/v1/" };
        try
        {
            await WaitUntil(() => connectionStatus.IsConnected);
            // A plate is placed at slot 3 so that RUN_EXPERIMENT gets past the NO_PLATE check and
            // asks Suite about the command's random plateId.
            await plates.NotifyUpdatePlateAt(drawer.ID, 3, new FlashPlateInfo { Barcode = "0124LATEST0001291200000001", PlateType = "NP24" });
            Assert.Equal(Constants.EventType.DRAWER_BOOKED, (await RunAsync("BOOK_DRAWER", DrawerName)).EventType);

            // Suite answers 404 for the command's plateId
            AcknowledgeBase aborted = await RunAsync("RUN_EXPERIMENT", DrawerName, slotId: 3);
            // The null-conditional makes a missing acknowledgement fail this assertion rather than
            // throw.
            Assert.Equal(Constants.EventType.EXPERIMENT_ABORTED, aborted?.EventType);
            Assert.Equal(Constants.Reason.ISSUE_WITH_LINKING_PLATE, Reason(aborted, "AbortReason"));
        }
        finally
        {
            // The plate is cleared before the booking release and the disconnection, so the
            // drawer's slot is empty for other tests.
            await plates.NotifyClearPlateAt(drawer.ID, 3);
            drawer.ReleaseExternalBooking();
            suiteConfiguration.ConnectionSetting = new SuiteConnectionSettings { Url = shippedUrl };
            await suite.StopAsync();
            await WaitUntil(() => !connectionStatus.IsConnected);
            stop.Cancel();
            await tokenKeeper;
        }
    }

    [Fact]
    public async Task TheBookingEndpointReleasesADrawerOnlyForALoggedInUser()
    {
        string path = $"api/lab-automation/booking?drawerName={DrawerName}";
        // A request without a token is rejected with 401 before the endpoint runs.
        using var anonymous = await _host.Client.SendAsync(_host.Request(HttpMethod.Delete, path));
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);

        using var released = await _host.Client.SendAsync(_host.Request(HttpMethod.Delete, path, await LocalTokenAsync("DPCRService", "Service-1234")));
        Assert.Equal(HttpStatusCode.OK, released.StatusCode);
        // After a successful release the drawer is unbooked, whether or not it was booked before.
        Assert.False(Services.GetRequiredService<IHardwareInfo>().DrawerModules.Single().IsExternallyBooked);
    }

    // what LabAutomationWorker does with a command Suite hands out: run it through MediatR for its acknowledgement
    private Task<AcknowledgeBase> RunAsync(string type, string drawerName, int slotId = 0)
    {
        // The anonymous object is serialized and read back so that the command passes through the
        // same deserialization as one received from Suite; each call gets a fresh id and plateId,
        // and slotId defaults to 0.
        var command = JsonConvert.DeserializeObject<NextCommandResult>(JsonConvert.SerializeObject(
            new { id = Guid.NewGuid(), type, payload = new { drawerName, plateId = Guid.NewGuid(), slotId } }));
        return Services.GetRequiredService<ILabAutomationService>().ProceedNextAutomationCommandAsync(command, CancellationToken.None);
    }

    /// <summary>
    /// Parses the acknowledgement's Event JSON string and returns one named field; a null
    /// acknowledgement throws here.
    /// </summary>
    private static string Reason(AcknowledgeBase acknowledge, string name) => JObject.Parse(acknowledge.Event).Value<string>(name);

    /// <summary>
    /// Queues a command, with only drawerName in its payload, on the SuiteServer app's robot queue;
    /// the returned id is matched against commandId in the acknowledgements.
    /// </summary>
    private static async Task<Guid> QueueAsync(string address, string type, string drawerName)
    {
        var id = Guid.NewGuid();
        using var client = new HttpClient { BaseAddress = new Uri(address) };
        string command = JsonConvert.SerializeObject(new { id, type, payload = new { drawerName } });
        using var queued = await client.PostAsync("stand-in/robot/commands", new StringContent(command, Encoding.UTF8, "application/json"));
        queued.EnsureSuccessStatusCode();
        return id;
    }

    // the drawer up and retracted, as the start leaves it (ApplicationInitializer)
    private IDrawerModule ReadyDrawer()
    {
        IDrawerModule drawer = Services.GetRequiredService<IHardwareInfo>().DrawerModules.Single();
        // An uninitialized drawer is initialized and then homed, and an ejected one is retracted;
        // any other state is left alone, and the assertion fails unless it ends IdleRetracted.
        if (drawer.CurrentState == DrawerModuleState.Uninitialized)
        {
            drawer.Initialize();
            drawer.Home();
        }
        else if (drawer.CurrentState == DrawerModuleState.IdleEjected)
        {
            drawer.Retract();
        }

        Assert.Equal(DrawerModuleState.IdleRetracted, drawer.CurrentState);
        return drawer;
    }

    /// <summary>
    /// IsType fails the test unless the token service grants a token, and returns that grant's
    /// access token.
    /// </summary>
    private async Task<string> LocalTokenAsync(string user, string password) =>
        Assert.IsType<TokenGrantedResult<TokenResponse>>(
            await Services.GetRequiredService<ILocalTokenService>().GetUserAccessTokenAsync(user, password)).Value.AccessToken;

    // the instrument holds a token as if NorvoLio had issued it (a connection state change drops it)
    private async Task KeepTokenAsync(CancellationToken cancellationToken)
    {
        // The token is written again every 100 ms; the delay ignores the token so that cancelling
        // ends the loop at its next check instead of throwing.
        var tokenStore = Services.GetRequiredService<ITokenStore>();
        while (!cancellationToken.IsCancellationRequested)
        {
            tokenStore.StoreAuthDetails("{\"access_token\":\"lab-automation-tests\",\"expires_in\":3600}");
            await Task.Delay(100, CancellationToken.None);
        }
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // The condition is polled every 200 ms and may already be true on the first check; after
        // 40 seconds the test fails with "timed out".
        DateTime deadline = DateTime.UtcNow + TimeSpan.FromSeconds(40);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(200);
        }
    }
}
