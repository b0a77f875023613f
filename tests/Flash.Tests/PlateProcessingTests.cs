using System.Net;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Profile;
using Flash.DataModel.RunSteps;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ImagingCommand.ImageManager;
using Flash.Features.Business.PlateProcessing.Operator.Operator.Validation;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.Modules;
using Flash.NorvoLio.Client.Dtos;
using Flash.NorvoLio.Client.Services.Interfaces;
using Flash.Module.Drawer;
using Flash.Storages.Entities.Repositories.Interfaces;
using Flash.Configuration.Microplate;
using Flash.DataModel.Database.Enums;
using Flash.DataModel.Microplate;
using Flash.DataModel.Plates;
using Flash.DataModel.Suite;
using Flash.Features.Business.PlateProcessing.Abstractions;
using Flash.Features.Business.PlateProcessing.Abstractions.TaskSequencer;
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;
using Flash.Features.LowLevel.ApplicationLifecycle.Core.Interfaces;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;
using Flash.Storages.Entities;
using Flash.Storages.MicroplateStore.Abstractions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Flash.Feature.LowLevel.SuiteSynchronization.Core.Worker;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SuiteServer;

namespace Flash.Tests;

/// <summary>
/// Plate processing: the drawer commands of the operator through InstrumentController, the task sequencer through
/// LifetimeController.
/// </summary>
[Collection(FlashHostCollection.Name)]
public sealed class PlateProcessingTests
{
    private readonly FlashHost _host;

    public PlateProcessingTests(FlashHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Simulation.json holds the barcodes of each simulated device's slots. Tests rewrite it and
    /// restore the shipped text.
    /// </summary>
    private static readonly string SimulationPath = Path.Combine(AppContext.BaseDirectory, "Config", "Simulation.json");

    private IServiceProvider Services => _host.App.Services;

    /// <summary>
    /// Single() throws unless the host has exactly one drawer module.
    /// </summary>
    private IDrawerModule Drawer => Services.GetRequiredService<IHardwareInfo>().DrawerModules.Single();

    /// <summary>
    /// The token of a built-in user serves as the bearer token for every instrument, lifetime,
    /// schedule and suite call below.
    /// </summary>
    private async Task<string> LocalTokenAsync()
    {
        var token = Assert.IsType<TokenGrantedResult<TokenResponse>>(
            await Services.GetRequiredService<ILocalTokenService>().GetUserAccessTokenAsync("DPCRService", "Service-1234"));
        return token.Value.AccessToken;
    }

    [Fact]
    public async Task EjectThenRetractThroughTheInstrumentControllerMoveTheSimulatedDrawer()
    {
        string token = await LocalTokenAsync();
        // The drawer is initialized at most once per host, so later tests find it already past
        // Uninitialized.
        if (Drawer.CurrentState == DrawerModuleState.Uninitialized)
        {
            // as the start-up initialization does (ApplicationInitializer)
            Drawer.Initialize();
        }

        // Homing first makes the drawer start retracted, whatever state earlier tests left it in.
        using var homed = await _host.Client.SendAsync(_host.Request(HttpMethod.Post, $"api/instrument/{Drawer.Name}/home", token));
        Assert.Equal(HttpStatusCode.OK, homed.StatusCode);
        Assert.Equal(DrawerModuleState.IdleRetracted, Drawer.CurrentState);

        using var ejected = await _host.Client.SendAsync(_host.Request(HttpMethod.Post, $"api/instrument/{Drawer.Name}/eject", token));
        Assert.Equal(HttpStatusCode.OK, ejected.StatusCode);
        Assert.Equal(DrawerModuleState.IdleEjected, Drawer.CurrentState);

        using var retracted = await _host.Client.SendAsync(_host.Request(HttpMethod.Post, $"api/instrument/{Drawer.Name}/retract", token));
        Assert.Equal(HttpStatusCode.OK, retracted.StatusCode);
        Assert.Equal(DrawerModuleState.IdleRetracted, Drawer.CurrentState);
    }

    [Fact]
    public async Task AnInstrumentCommandWithoutTokenOrWithAMalformedOneIsUnauthorized()
    {
        // Request without a token sends no Authorization header. The second request sends a token
        // that cannot be parsed, and both must be rejected with 401.
        using var response = await _host.Client.SendAsync(_host.Request(HttpMethod.Post, $"api/instrument/{Drawer.Name}/eject"));
        using var malformed = await _host.Client.SendAsync(_host.Request(HttpMethod.Post, $"api/instrument/{Drawer.Name}/eject", "not.a.token"));

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, malformed.StatusCode);
    }

    [Fact]
    public async Task ThePendingTasksAreTheQueuedSynchronizationTasksOtherThanAuditTrail()
    {
        using var response = await _host.Client.SendAsync(_host.Request(HttpMethod.Get, "api/lifetime/pending-tasks/count", await LocalTokenAsync()));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var scope = Services.CreateScope();
        // The count is taken in a fresh scope after the response, and it must equal the endpoint's
        // payload.
        int queued = scope.ServiceProvider.GetRequiredService<IFlashTaskRepository>().GetAllQueuedTasksWithoutAuditTrail().Count();
        Assert.Equal(queued, JObject.Parse(await response.Content.ReadAsStringAsync()).Value<int>("payload"));
    }

    // a one-well plate type of the test's own (one image per channel), and a plate of it that the Suite stand-in knows
    private const string Barcode = "0101PROCTEST00291200000001";

    /// <summary>
    /// The barcode pattern accepts exactly 26 characters with "01" at positions 3–4. Barcode, for
    /// example, is 0101 + PROCTEST + 00291200000001, which is 4 + 8 + 14 = 26 characters with 01 in
    /// place.
    /// </summary>
    private const string OneWellPlateType = """
        { "Name": "One well", "PlateType": "NP1", "Uuid": "NP1-TEST", "BarcodePattern": "^.{2}01.{22}$", "PlateHeight": 14.35,
          "ImagingDirection": "ROW",
          "RowDefinition": { "Count": 1, "Sections": 1, "WellPitch": 9.0, "SectionPitch": 0, "OffsetImaging": 11.24, "OffsetFilling": 11.24 },
          "ColDefinition": { "Count": 1, "Sections": 1, "WellPitch": 9.0, "SectionPitch": 0, "OffsetImaging": 14.38, "OffsetFilling": 14.38 },
          "Roller": { "Velocity": 20.0, "Force": 40 }, "VelocityProfiles": [ { "Uuid": "NP1-VP", "Waypoints": [] } ] }
        """;

    [Fact]
    public async Task APlateFoundWhenTheDrawerClosesIsLinkedToItsSuitePlateRunThroughEveryStepAndReturnedToItsSlot()
    {
        // A fresh uuid gives this run its own Suite plate and its own Storage folder, which the
        // finally deletes.
        string uuid = Guid.NewGuid().ToString();
        var plateTypes = Services.GetRequiredService<IMicroplateReferenceRepository>();
        // The shipped plate types are kept so the finally can restore them after the connected
        // callback has added the test's type.
        var shippedPlateTypes = plateTypes.GetAll();
        var sequencer = Services.GetRequiredService<ITaskSequencer>();
        try
        {
            // Suite holds the plate and its run steps; the plate put into the fourth slot is found when the drawer closes, and linked
            var steps = JArray.Parse("""
                [ { "index": 0, "velocityProfile": "NP1-VP" },
                  { "index": 1, "cycles": [ { "index": 0, "numberOfCycles": 1, "cyclingSteps": [ { "index": 0, "temperature": 30, "duration": 1, "rampingSpeed": 5 } ] } ] },
                  { "index": 2, "referenceChannelName": "Green", "imagingChannels": [
                      { "name": "Green", "ledFilter": "GREEN", "cameraFilter": "GREEN", "gain": 1, "durationOfExposure": 100, "isReferenceChannel": true, "imageFileName": "Green" } ] } ]
                """);
            // the test's plate type, once the labware files of the Suite are in
            Action connected = () => plateTypes.ReplaceAll(shippedPlateTypes.Append(JsonConvert.DeserializeObject<MicroplateReference>(OneWellPlateType)).ToList());
            // The plate sits in the fourth slot (index 3). Its steps are priming with the test's
            // NP1-VP profile, one 1-second cycle at 30, and imaging on the Green channel.
            await WithLinkedPlatesAsync(new[] { null, null, null, SuitePlate(Barcode, uuid, "NP1", steps) }, connected, async _ =>
            {
                sequencer.RunPlate(Barcode, "tests");
                // Waiting for any end state, not just Success, makes a failed run show up as a
                // wrong state instead of a 120-second timeout.
                await WaitUntil(() => sequencer.GetPlate(Barcode).ExecutionState is PlateState.Success or PlateState.Error or PlateState.Failed, "run ended", 120);

                IPlate run = sequencer.GetPlate(Barcode);
                Assert.Equal(PlateState.Success, run.ExecutionState);
                Assert.All(run.RunSteps, step => Assert.Equal(Flash.DataModel.Tasks.TaskState.Completed, step.Status));
                // After the run, the simulation file again lists the barcode at index 3 of
                // Drawer1, meaning the plate went back to its slot.
                Assert.Equal(Barcode, (string)JObject.Parse(File.ReadAllText(SimulationPath))["Plates"]!["Drawer1"]![3]);
                // The image is expected at Storage/<uuid>/2-Imaging/01/GREEN.PNG, under the
                // plate's own uuid folder.
                string image = Path.Combine(AppContext.BaseDirectory, "Storage", uuid, "2-Imaging", "01", "GREEN.PNG");
                Assert.StartsWith("Row ", Services.GetRequiredService<IPngMetadataHelper>().ReadMetadata(image)["Title"]);
                using var scope = Services.CreateScope();
                // The run must have queued an image upload for this plate in the synchronization
                // tasks.
                Assert.True(scope.ServiceProvider.GetRequiredService<FlashDbContext>().SynchronizationTasks
                    .Any(t => t.FlashPlate.PlateUuid == uuid && t.SynchronizationActivity == SynchronizationActivityEnum.UploadImage), "image upload queued");
            });
        }
        finally
        {
            // The plate types are restored here rather than inside the body, so they come back
            // even when linking or the run fails.
            plateTypes.ReplaceAll(shippedPlateTypes);
            if (Directory.Exists(Path.Combine(AppContext.BaseDirectory, "Storage", uuid)))
            {
                Directory.Delete(Path.Combine(AppContext.BaseDirectory, "Storage", uuid), true);
            }
        }
    }

    [Fact]
    public async Task TheScheduleListsTheStartedPlatesMovesOneAfterTheOtherAndBackAndTakesOneOff()
    {
        // two 24-well plates primed and cycled: the second waits for the cycler while the first is in it
        var steps = PrimedAndCycledSteps();
        string[] barcodes = { "0124SCHEDULE01291200000001", "0124SCHEDULE03291200000003" };
        var sequencer = Services.GetRequiredService<ITaskSequencer>();
        var slots = new[] { SuitePlate(barcodes[0], Guid.NewGuid().ToString(), "NP24", steps), null, SuitePlate(barcodes[1], Guid.NewGuid().ToString(), "NP24", steps), null };
        await WithLinkedPlatesAsync(slots, () => { }, async _ =>
        {
            string token = await LocalTokenAsync();
            // Each call returns the response's code and the payload's barcodes joined in schedule
            // order, so order and result can be compared in one assertion.
            async Task<(int Code, string Order)> Schedule(HttpMethod method, string path)
            {
                using var response = await _host.Client.SendAsync(_host.Request(method, "api/schedule" + path, token));
                var answer = JObject.Parse(await response.Content.ReadAsStringAsync());
                return (answer.Value<int>("code"), string.Join(",", answer["payload"]!.Select(plate => (string)plate["barcode"])));
            }

            try
            {
                foreach (string barcode in barcodes)
                {
                    sequencer.RunPlate(barcode, "tests"); // as RUN_EXPERIMENT does
                }

                await WaitUntil(() => barcodes.All(b => sequencer.GetPlate(b).ExecutionState == PlateState.Running), "both plates started");
                string order = string.Join(",", barcodes);
                // Right after start, the schedule lists the plates in the order RunPlate was
                // called.
                Assert.Equal((0, order), await Schedule(HttpMethod.Get, ""));
                // Moving the first plate down swaps the two, and moving it up then restores the
                // first order.
                Assert.Equal((0, string.Join(",", barcodes.Reverse())), await Schedule(HttpMethod.Post, $"/move-down/{barcodes[0]}"));
                Assert.Equal((0, order), await Schedule(HttpMethod.Post, $"/move-up/{barcodes[0]}"));
                // A barcode that is not on the schedule gives PlateNotFoundError rather than an
                // HTTP failure.
                Assert.Equal((int)ServiceResponseCode.PlateNotFoundError, (await Schedule(HttpMethod.Post, "/move-up/0124NOTSCHEDULED91200000009")).Code);
                // Once its priming step is Completed, the second plate is waiting for the cycler
                // the first one holds. This is the state in which it is taken off.
                await WaitUntil(() => sequencer.GetPlate(barcodes[1]).RunSteps[0].Status == Flash.DataModel.Tasks.TaskState.Completed, "second plate primed, waiting for the cycler");
                Assert.Equal(0, (await Schedule(HttpMethod.Post, $"/remove/{barcodes[1]}")).Code);
                await WaitUntil(() => sequencer.GetPlate(barcodes[1]).ExecutionState == PlateState.Aborted, "second plate taken off");
                // After the removal, only the first plate remains on the schedule.
                Assert.Equal(barcodes[0], (await Schedule(HttpMethod.Get, "")).Order);
            }
            finally
            {
                // WithLinkedPlatesAsync empties the drawer after the body returns, so the runs
                // must end first. The finally allows up to 90 seconds.
                await WaitUntil(() => !sequencer.IsAnyRunningPlates(), "runs ended", 90);
            }
        });
    }

    [Fact]
    public async Task APlateTakenOffTheScheduleWhileItThermocyclesIsAbortedAndReturnedToItsSlot()
    {
        const string barcode = "0124ABORTTST01291200000001";
        var sequencer = Services.GetRequiredService<ITaskSequencer>();
        await WithLinkedPlatesAsync(new[] { SuitePlate(barcode, Guid.NewGuid().ToString(), "NP24", PrimedAndCycledSteps()), null, null, null }, () => { }, async _ =>
        {
            try
            {
                sequencer.RunPlate(barcode, "tests"); // as RUN_EXPERIMENT does
                // Step index 1 is the cycling step. Waiting until it runs makes the removal happen
                // while the plate is in the cycler.
                await WaitUntil(() => sequencer.GetPlate(barcode).RunSteps[1].Status == Flash.DataModel.Tasks.TaskState.Running, "thermocycling", 60);
                using var removed = await _host.Client.SendAsync(_host.Request(HttpMethod.Post, $"api/schedule/remove/{barcode}", await LocalTokenAsync()));
                Assert.Equal(0, JObject.Parse(await removed.Content.ReadAsStringAsync()).Value<int>("code"));

                await WaitUntil(() => sequencer.GetPlate(barcode).ExecutionState == PlateState.Aborted, "aborted and returned", 60);
                // The aborted plate is back in slot index 0 of Drawer1, where it started.
                Assert.Equal(barcode, (string)JObject.Parse(File.ReadAllText(SimulationPath))["Plates"]!["Drawer1"]![0]);
                // The abort must not leave the thermocycler faulted.
                Assert.NotEqual(TCModuleState.Faulted, Services.GetRequiredService<IHardwareInfo>().ThermoCyclerModules.Single().CurrentState);
            }
            finally
            {
                await WaitUntil(() => !sequencer.IsAnyRunningPlates(), "runs ended", 90);
            }
        });
    }

    /// <summary>
    /// Suite (the stand-in) holds the given plates (by drawer slot) with their run steps; they are put into the drawer's slots, found when
    /// the drawer closes and linked, with the instrument up and the operator running; afterwards the drawer is emptied
    /// and everything is as it was. A plate without uuid is only put into the drawer: Suite does not know it.
    /// </summary>
    private async Task WithLinkedPlatesAsync(JObject[] slots, Action connected, Func<WebApplication, Task> body)
    {
        // The simulation file text is kept verbatim and written back in the finally.
        string shippedSimulation = File.ReadAllText(SimulationPath);
        var suiteConfiguration = Services.GetRequiredService<ISoftwareSuiteConfiguration>();
        var shippedSuite = suiteConfiguration.ConnectionSetting;
        var sequencer = Services.GetRequiredService<ITaskSequencer>();
        // The cleanup loop drives the sequencer's non-null plate count back to this number, and
        // the finally asserts it got there.
        int platesBefore = sequencer.GetAllPlates().Count(p => p != null);
        // Port 0 lets the operating system pick a free port. The actual address is read from
        // IServerAddressesFeature once the server has started.
        await using var suite = SuiteServerApp.Create(new[] { "--urls", "http://127.0.0.1:0" });
        await suite.StartAsync();
        string suiteAddress = suite.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        using var stop = new CancellationTokenSource();
        var shutDowns = new List<Action>();
        // The token keeper starts before the instrument contacts the Suite, and it is stopped and
        // awaited in the finally.
        var tokenKeeper = KeepSuiteTokenAsync(stop.Token);
        // Only slots whose plate has a uuid are registered with the Suite and waited for as
        // linked. Null slots are skipped through the ?. access.
        var plates = slots.Where(slot => slot?["uuid"] != null).ToList();
        try
        {
            using var suiteClient = new HttpClient { BaseAddress = new Uri(suiteAddress) };
            foreach (var plate in plates)
            {
                (await suiteClient.PostAsync("instrument/v1/v2/plate", Json(plate))).EnsureSuccessStatusCode();
            }

            // The Suite connection must be up before the callback runs and before any plate is
            // found.
            suiteConfiguration.ConnectionSetting = new SuiteConnectionSettings { Url = $"{suiteAddress}/instrument/v1/" };
            await WaitUntil(() => Services.GetRequiredService<ISuiteConnectionStatusService>().IsConnected, "connected to the Suite stand-in");
            // The callback runs after the connection and before the modules and the operator
            // start. Tests use it to add plate types or suspend the synchronizer.
            connected();
            shutDowns.AddRange(BringUpInstrument());
            // The hub is resolved before the drawer closes so the plates found on closing are
            // linked.
            Services.GetRequiredService<IFlashPlateInfoDataEventHub>(); // as the start does: it links the plates found
            StartOperator();

            // Each slot gets its barcode or null, in slot order.
            SetDrawerPlates(SimulationPath, slots.Select(slot => (string)slot?["barcode"]).ToArray());
            await CloseDrawerAsync();
            var plateInfos = Services.GetRequiredService<Flash.Storages.PlateStore.Abstractions.IFlashPlateInfoRepository>();
            // A plate counts as linked when its plate info carries the Suite uuid and the
            // sequencer holds as many run steps as the Suite's dpcrRunSteps. With an empty steps
            // array, that means zero steps.
            await WaitUntil(() => plates.All(p => plateInfos.GetPlateInfoByBarcode((string)p["barcode"])?.Uuid == (string)p["uuid"]
                                                  && sequencer.GetPlate((string)p["barcode"]).RunSteps.Count == p["dpcrRunSteps"]!.Count()), "plates linked");
            await body(suite);
        }
        finally
        {
            // the plates taken out of the open drawer again (the next opening drops them from the sequencer), and everything as it was
            for (int attempt = 0; attempt < 3 && sequencer.GetAllPlates().Count(p => p != null) > platesBefore; attempt++)
            {
                // Each attempt opens the drawer, empties all four slots and closes it again. It
                // then waits 6 seconds before the count is checked once more, for at most three
                // attempts.
                await CloseDrawerAsync(() => SetDrawerPlates(SimulationPath, null, null, null, null));
                await Task.Delay(TimeSpan.FromSeconds(6));
            }

            // This fails if plates linger after three attempts. The shutdowns and restores below
            // then do not run.
            Assert.Equal(platesBefore, sequencer.GetAllPlates().Count(p => p != null));
            // Only the modules this helper brought up are shut down, in the order they were
            // started.
            shutDowns.ForEach(shutDown => shutDown());
            File.WriteAllText(SimulationPath, shippedSimulation);
            suiteConfiguration.ConnectionSetting = shippedSuite;
            // The keeper stops at its next loop check, within about 100 ms, and awaiting it keeps
            // it from overwriting the token after the test.
            stop.Cancel();
            await tokenKeeper;
        }
    }

    [Fact]
    public async Task ItsOwnerEditsAPlateRightAfterLinkingItAndSuitesPlateTakesTheNewName()
    {
        const string barcode = "0124EDITTEST01291200000001"; // of the shipped 24-well type
        string uuid = Guid.NewGuid().ToString();
        var runSteps = new[] { new { index = 0, velocityProfile = "NP24-VP-MANUAL" } };
        var plate = JObject.FromObject(new { barcode, uuid, name = "before", plateType = "NP24", plateOwners = new[] { new { name = "DPCRService" } }, dpcrRunSteps = runSteps });
        // the lock task a link queues stays queued: the instrument sends no synchronization task meanwhile
        var synchronizer = Services.GetServices<IHostedService>().OfType<SuiteSynchronizerWorker>().Single();
        // Passing Suspend as the callback stops the worker right after the Suite connection,
        // before the plate is found and linked.
        await WithLinkedPlatesAsync(new[] { null, null, null, plate }, synchronizer.Suspend, async suite =>
        {
            try
            {
                string token = await LocalTokenAsync();
                using var link = _host.Request(HttpMethod.Post, "api/suite/plates/link", token);
                link.Content = Json(new { barcode, plateUuid = uuid });
                using var linked = await _host.Client.SendAsync(link);
                Assert.Equal(HttpStatusCode.OK, linked.StatusCode);
                using var edit = _host.Request(HttpMethod.Post, "api/suite/plates/edit", token);
                edit.Content = Json(new { barcode, name = "edited", dpcrRunSteps = runSteps });
                using var edited = await _host.Client.SendAsync(edit);
                Assert.Equal(HttpStatusCode.OK, edited.StatusCode);
                Assert.Equal("edited", (string)suite.Services.GetRequiredService<SuiteState>().Plates[uuid]["name"]);
            }
            finally
            {
                // The worker is resumed in finally so later tests are not left without
                // synchronization.
                synchronizer.Resume();
            }
        });
    }

    [Fact]
    public async Task APlateOfNoKnownTypeThatSuiteKnowsIsLinkedWithAnErrorAndTheProgramGoesOn()
    {
        const string barcode = "0124NOTYPE01291200000000001"; // one character past the 24-well barcode: no plate type matches
        // The plate has an empty steps array, so the linking wait expects zero run steps on it.
        var slots = new[] { SuitePlate(barcode, Guid.NewGuid().ToString(), "NP24", new JArray()), null, null, null };
        await WithLinkedPlatesAsync(slots, () => { }, _ =>
        {
            var info = Services.GetRequiredService<Flash.Storages.PlateStore.Abstractions.IFlashPlateInfoRepository>().GetPlateInfoByBarcode(barcode);
            // The plate info carries an error status, yet linking and the helper's cleanup still
            // complete.
            Assert.NotEqual(ServiceResponseCode.Success, info.ErrorStatus);
            return Task.CompletedTask;
        });
    }

    [Fact]
    public async Task APlateInTheDrawerThatSuiteDoesNotKnowIsCreatedInSuiteOnceLockedAndLinked()
    {
        const string barcode = "0124CREATEST03291200000003"; // of the shipped 24-well type
        var plateInfos = Services.GetRequiredService<Flash.Storages.PlateStore.Abstractions.IFlashPlateInfoRepository>();
        // Slot index 2 holds a barcode without a uuid, so the plate is put into the drawer but
        // never registered with the Suite.
        await WithLinkedPlatesAsync(new[] { null, null, new JObject { ["barcode"] = barcode }, null }, () => { }, async suite =>
        {
            // PlateAlreadyLoaded is the status the plate info shows for a plate found in the
            // drawer that the Suite does not know.
            await WaitUntil(() => plateInfos.GetPlateInfoByBarcode(barcode)?.ErrorStatus == ServiceResponseCode.PlateAlreadyLoaded, "plate found, unknown to Suite");
            string token = await LocalTokenAsync();
            // The create call is sent twice, and both calls must answer code 0.
            foreach (string name in new[] { "created", "created again" })
            {
                using var create = _host.Request(HttpMethod.Post, "api/suite/plates/create", token);
                create.Content = Json(new { barcode, name, dpcrRunSteps = new[] { new { index = 0, velocityProfile = "NP24-VP-MANUAL" } } });
                using var created = await _host.Client.SendAsync(create);
                Assert.Equal(0, JObject.Parse(await created.Content.ReadAsStringAsync()).Value<int>("code"));
            }

            // The Suite still holds exactly one plate with this barcode, named after the first
            // create and locked. The second create neither duplicates nor renames it.
            var plate = Assert.Single(suite.Services.GetRequiredService<SuiteState>().Plates.Values, p => (string)p["barcode"] == barcode);
            string uuid = (string)plate["uuid"];
            Assert.Equal(("created", true), ((string)plate["name"], (bool)plate["locked"]));
            var info = plateInfos.GetPlateInfoByBarcode(barcode);
            // After creation, the instrument's plate info is linked to the uuid the Suite
            // assigned, with Success status.
            Assert.Equal((uuid, ServiceResponseCode.Success), (info.Uuid, info.ErrorStatus));
            using var scope = Services.CreateScope();
            Assert.True(scope.ServiceProvider.GetRequiredService<FlashDbContext>().FlashPlates.Any(p => p.PlateUuid == uuid), "FlashPlates row");
        });
    }

    /// <summary>
    /// Newtonsoft serializes anonymous objects with their member names as written, which gives the
    /// lower-case JSON names the endpoints read.
    /// </summary>
    private static StringContent Json(object body) =>
        new(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");

    // run steps of a 24-well plate: primed, then cycled for 20 s, long enough to be met in the cycler
    private static JArray PrimedAndCycledSteps() => JArray.Parse("""
        [ { "index": 0, "velocityProfile": "NP24-VP-MANUAL" },
          { "index": 1, "cycles": [ { "index": 0, "numberOfCycles": 2, "cyclingSteps": [ { "index": 0, "temperature": 30, "duration": 10, "rampingSpeed": 5 } ] } ] } ]
        """);

    private static JObject SuitePlate(string barcode, string uuid, string plateType, JArray steps) =>
        new() { ["barcode"] = barcode, ["uuid"] = uuid, ["plateType"] = plateType, ["plateStatus"] = "Waiting", ["dpcrRunSteps"] = steps };

    /// <summary>
    /// The modules up as the start leaves them; returns the shutdowns of those it brought up (the hand and the drawer stay up).
    /// </summary>
    private List<Action> BringUpInstrument()
    {
        var hardware = Services.GetRequiredService<IHardwareInfo>();
        var shutDowns = new List<Action>();
        // The hand is initialized and homed when it is not Ready, but it gets no shutdown, so it
        // stays up for later tests.
        if (hardware.HandModule.CurrentState != Flash.Module.Common.States.ModuleState.Ready)
        {
            hardware.HandModule.Initialize();
            hardware.HandModule.Home();
        }

        // The drawer is also left up, so no shutdown is added for it either.
        if (Drawer.CurrentState == DrawerModuleState.Uninitialized)
        {
            Services.GetRequiredService<IDrawerInitializer>().PerformInitialization(Drawer);
        }

        var cycler = hardware.ThermoCyclerModules.Single();
        // The thermocycler is brought up only if it is Uninitialized, and only then does it get a
        // shutdown.
        if (cycler.CurrentState == TCModuleState.Uninitialized)
        {
            Services.GetRequiredService<IThermoCyclerInitializer>().PerformInitialization(cycler);
            // its shutdown saves its statistics into its settings file
            string settingsPath = Path.Combine(AppContext.BaseDirectory, "Config", $"TCModuleSettings{cycler.ID + 1}.json");
            // The file is read before the shutdown rewrites it, and written back right after the
            // cycler shuts down.
            string settings = File.ReadAllText(settingsPath);
            shutDowns.Add(() =>
            {
                cycler.ShutDown();
                File.WriteAllText(settingsPath, settings);
            });
        }

        if (hardware.PrimerRollerModule.CurrentState == PrimerRollerModuleState.Uninitialized)
        {
            Services.GetRequiredService<IPrimerRollerInitializer>().PerformInitialization();
            shutDowns.Add(hardware.PrimerRollerModule.Shutdown);
        }

        if (hardware.ImagerModule.CurrentState == Flash.Module.Common.States.ModuleState.Uninitialized)
        {
            Services.GetRequiredService<IImagerInitializer>().PerformInitialization();
            shutDowns.Add(hardware.ImagerModule.Shutdown);
        }

        if (hardware.BarcodeScannerModule.CurrentState == Flash.Module.Common.States.ModuleState.Uninitialized)
        {
            Services.GetRequiredService<IBarcodeScannerInitializer>().PerformInitialization();
            shutDowns.Add(hardware.BarcodeScannerModule.ShutDown);
        }

        return shutDowns;
    }

    private void StartOperator()
    {
        try
        {
            // StartWorker throws InvalidOperationException when the worker is already running.
            // That case is the only one swallowed here.
            Services.GetRequiredService<INormalOperatorInitializer>().StartWorker();
        }
        catch (InvalidOperationException)
        {
            // already started by another test
        }
    }

    // ejects and retracts the drawer; whileOpen changes its plates meanwhile
    private async Task CloseDrawerAsync(Action whileOpen = null)
    {
        // The drawer is ejected and then retracted. EnsureSuccessStatusCode makes either step
        // throw on a non-2xx answer, and whileOpen runs between the two.
        string token = await LocalTokenAsync();
        (await _host.Client.SendAsync(_host.Request(HttpMethod.Post, $"api/instrument/{Drawer.Name}/eject", token))).EnsureSuccessStatusCode();
        whileOpen?.Invoke();
        (await _host.Client.SendAsync(_host.Request(HttpMethod.Post, $"api/instrument/{Drawer.Name}/retract", token))).EnsureSuccessStatusCode();
    }

    // the plates of drawer 1, none elsewhere
    private static void SetDrawerPlates(string simulationPath, params string[] barcodes)
    {
        // First, every device's slots are set to null with their counts kept. Then Drawer1 is
        // replaced by the given barcodes, so its slot count becomes the number passed, for example
        // four nulls for four empty slots.
        var simulation = JObject.Parse(File.ReadAllText(simulationPath));
        foreach (var device in ((JObject)simulation["Plates"]!).Properties())
        {
            device.Value = new JArray(device.Value.Select(_ => JValue.CreateNull()));
        }

        simulation["Plates"]!["Drawer1"] = new JArray(barcodes.Cast<object>().ToArray());
        File.WriteAllText(simulationPath, simulation.ToString());
    }

    // NorvoLio does not answer here: the instrument holds a token as if it had issued one
    private async Task KeepSuiteTokenAsync(CancellationToken cancellationToken)
    {
        // The token is rewritten every 100 ms with an expiry of 3600 seconds. It therefore never
        // looks expired, and a cleared store is refilled within 100 ms.
        var tokenStore = Services.GetRequiredService<ITokenStore>();
        while (!cancellationToken.IsCancellationRequested)
        {
            tokenStore.StoreAuthDetails("{\"access_token\":\"plate-tests\",\"expires_in\":3600}");
            // With CancellationToken.None the delay never throws on cancel. The loop ends at its
            // next check instead, so awaiting the keeper completes normally.
            await Task.Delay(100, CancellationToken.None);
        }
    }

    /// <summary>
    /// The condition is polled every 200 ms and checked at least once. When the deadline passes
    /// first, the assertion fails with the text of what.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition, string what, int seconds = 40)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, $"timed out waiting for: {what}");
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// The result is two cycles of one 10-second step at the given temperature and ramping speed.
    /// </summary>
    private static ThermocycleProfileCycling Cycling(float temperature, float rampingSpeed) => new()
    {
        Index = 0,
        NumberOfCycles = 2,
        CyclingSteps = new List<ThermocycleProfileStep> { new(new[] { temperature }, 10, rampingSpeed, "denature") }
    };

    [Fact]
    public void AThermocyclingRunStepBecomesATaskOnlyWithCyclesAndRunsOnlyInACyclerThatReachesItsTemperatures()
    {
        var validator = Services.GetRequiredService<IProfileValidator>();
        // A thermocycling step validates only with at least one cycle. An empty Cycles list gives
        // RunStepGeneralError.
        Assert.Equal(ServiceResponseCode.None, validator.Validate(new ThermocycleRunStep { Cycles = new() { Cycling(95, 4) } }, null));
        Assert.Equal(ServiceResponseCode.RunStepGeneralError, validator.Validate(new ThermocycleRunStep { Cycles = new() }, null));

        var checker = Services.GetRequiredService<ITcCompatibilityChecker>();
        var cycler = Services.GetRequiredService<IHardwareInfo>().ThermoCyclerModules.Single();
        Assert.Equal(ServiceResponseCode.Success, checker.CheckTcModuleCapability(new[] { Cycling(95, 4) }, cycler));
        // the shipped cycler reaches 110 °C at 50 °C/s at most
        Assert.Equal(ServiceResponseCode.TCError, checker.CheckTcModuleCapability(new[] { Cycling(120, 4) }, cycler));
        // A ramping speed of 60 exceeds the cycler's 50 °C/s, even at a reachable 95 °C.
        Assert.Equal(ServiceResponseCode.TCError, checker.CheckTcModuleCapability(new[] { Cycling(95, 60) }, cycler));
    }

    [Fact]
    public void TheImageMetadataIsWrittenIntoThePngFileAsTextChunksAndReadBack()
    {
        // A unique file name in the temporary folder keeps parallel runs from sharing the file,
        // and the finally deletes it.
        string path = Path.Combine(Path.GetTempPath(), $"flash-png-{Guid.NewGuid():N}.png");
        // a 1x1 grey PNG: signature, IHDR, IDAT, IEND
        File.WriteAllBytes(path, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGNoAAAAggCBd81ytgAAAABJRU5ErkJggg=="));
        try
        {
            var helper = Services.GetRequiredService<IPngMetadataHelper>();
            // The two entries are written into the file and must read back unchanged.
            helper.InsertMetadata(path, new Dictionary<string, string> { ["Flash_Filter"] = "GREEN", ["Flash_Exposure"] = "100" });

            var metadata = helper.ReadMetadata(path);
            Assert.Equal("GREEN", metadata["Flash_Filter"]);
            Assert.Equal("100", metadata["Flash_Exposure"]);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
