/*
 * Drives maintenance features of the simulated instrument through the running test host: servicing
 * routes over HTTP, the service operator, automatic and manual hand calibration, gripper
 * calibration and the transport lock position. Every test shares one FlashHost from the collection
 * fixture, so module states, cached settings and config files carry over from one test to the
 * next. Each test therefore first brings the modules it needs into a known state, either inline or
 * through BringUp, and puts back what it changed in finally blocks and disposables. Config files
 * are read as text before a test can write them and written back afterwards. SequenceFilesRestorer
 * also saves the original sequences back through the config saver.
 */
using Flash.Common.Coordinate;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Configuration.Sequence;
using Flash.DataModel.MechanicalTeaching;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.Features.Business.HandCalibration.Abstractions;
using Flash.Features.Business.HandCalibration.Abstractions.AutomaticCalibration;
using Flash.Features.Business.HandCalibration.Abstractions.GripperCalibration;
using Flash.Features.Business.HandCalibration.Abstractions.ManualCalibration;
using Flash.Features.Business.Maintenance.Calibration.Abstractions;
using Flash.Features.Business.Maintenance.ErrorClearing.Abstractions;
using Flash.Features.Business.Maintenance.Servicing.Abstractions;
using Flash.Features.LowLevel.ApplicationLifecycle.Core;
using Flash.Features.LowLevel.ApplicationLifecycle.Core.Interfaces;
using Flash.Module.Common.States;
using Flash.Module.Drawer;
using Flash.Module.Hand.Enums;
using Flash.NorvoLio.Client.Dtos;
using Flash.NorvoLio.Client.Services.Interfaces;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Storages.Cache.Core;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Arm;

namespace Flash.Tests;

/// <summary>
/// Servicing (api/servicing through the service operator) and hand calibration settings on the simulated instrument.
/// </summary>
[Collection(FlashHostCollection.Name)]
public class ServicingTests
{
    /// <summary>
    /// Holds the plate barcodes per device slot that the simulation uses; SetPlate rewrites it, and
    /// the automatic calibration test writes its earlier text back.
    /// </summary>
    private static readonly string SimulationPath = Path.Combine(AppContext.BaseDirectory, "Config", "Simulation.json");

    /// <summary>
    /// Comes from the collection fixture, so it is the same host in every test of the collection.
    /// </summary>
    private readonly FlashHost _host;

    public ServicingTests(FlashHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Resolved from the host's container on every access.
    /// </summary>
    private IHardwareInfo Hardware => Get<IHardwareInfo>();

    [Fact]
    public async Task AMaintenanceUserEjectsTheDrawerThroughApiServicingAndAnOperatorIsRefused()
    {
        var drawer = Assert.Single(Hardware.DrawerModules);
        // Eject is expected to start from IdleRetracted; in any other state the drawer is
        // initialized again, with an initializer built here from the hardware, cache and logger
        // rather than resolved from the container.
        if (drawer.CurrentState != DrawerModuleState.IdleRetracted)
        {
            new DrawerInitializer(Hardware, Get<ICacheService>(), Get<ICSWLogger>()).PerformInitialization(drawer);
        }

        Assert.Equal(ServiceResponseCode.Success, await MaintenanceHttp.PostAsync(_host, $"api/servicing/drawer/{drawer.Name}/eject"));
        Assert.Equal(DrawerModuleState.IdleEjected, drawer.CurrentState);

        // The operator account is used to show that the route is refused with 403 Forbidden and
        // that the drawer is not moved: it stays ejected.
        var operatorToken = await MaintenanceHttp.TokenAsync(_host, "Operator", "Operator-1234");
        var refused = await _host.Client.SendAsync(_host.Request(HttpMethod.Post, $"api/servicing/drawer/{drawer.Name}/retract", operatorToken));
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal(DrawerModuleState.IdleEjected, drawer.CurrentState);

        // Retracted directly on the module so that later tests find the drawer closed.
        drawer.Retract();
    }

    [Fact]
    public async Task TheServiceOperatorGripsAndUngripsTheHandAndRefusesAnUnknownModule()
    {
        var hand = Hardware.HandModule;
        // Initialize followed by Home is the order this class uses to make the hand Ready; BringUp
        // does the same.
        if (hand.CurrentState != ModuleState.Ready)
        {
            hand.Initialize();
            hand.Home();
        }

        var serviceOperator = Get<IServiceOperator>();
        Assert.Equal(ServiceResponseCode.Success, await serviceOperator.GripArmAsync());
        Assert.Equal(GripperPosition.Gripped, hand.GetGripperPosition());
        Assert.Equal(ServiceResponseCode.Success, await serviceOperator.UnGripArmAsync());
        // Only leaving Gripped is required here, not a particular other position.
        Assert.NotEqual(GripperPosition.Gripped, hand.GetGripperPosition());

        // Through the service operator, an unknown drawer name throws at once, whereas over HTTP
        // an unknown module comes back as an error code in the body.
        Assert.Throws<NotSupportedException>(() => serviceOperator.HomeDrawer("NoSuchDrawer"));
    }

    [Fact]
    public async Task EachServicingRouteMovesItsSimulatedPartAndAnUnknownFilterOrModuleIsRefused()
    {
        // Disposing shuts down, at the end of the test, only the modules this call had to
        // initialize.
        using var up = BringUp();
        var imager = Hardware.ImagerModule;
        var primer = Hardware.PrimerRollerModule;
        var cycler = Assert.Single(Hardware.ThermoCyclerModules);
        var hand = Hardware.HandModule;
        var drawer = Assert.Single(Hardware.DrawerModules);

        Assert.Equal(ServiceResponseCode.Success, await MaintenanceHttp.PostAsync(_host, "api/servicing/filter/change/Red"));
        // Changing to Red is expected to move every motor of the optical filter arm to 180.
        Assert.All(imager.OpticalFilterArm.Motors.Values, motor => Assert.Equal(180, motor.Position));
        // An unknown filter name does not fail the HTTP call; it comes back as
        // Server_FilterArmMovementFailed in the body.
        Assert.Equal(ServiceResponseCode.Server_FilterArmMovementFailed, await MaintenanceHttp.PostAsync(_host, "api/servicing/filter/change/NoSuchFilter"));

        Assert.Equal(ServiceResponseCode.Success, await MaintenanceHttp.PostAsync(_host, $"api/servicing/clamper/unclamp/{primer.Name}"));
        Assert.Equal(PrimerRollerModuleState.Unclamped, primer.CurrentState);
        Assert.Equal(ServiceResponseCode.Success, await MaintenanceHttp.PostAsync(_host, $"api/servicing/clamper/clamp/{primer.Name}"));
        Assert.Equal(PrimerRollerModuleState.Clamped, primer.CurrentState);
        // The same clamp and unclamp routes serve both the primer roller and the thermocycler,
        // chosen by the module name in the path.
        Assert.Equal(ServiceResponseCode.Success, await MaintenanceHttp.PostAsync(_host, $"api/servicing/clamper/clamp/{cycler.Name}"));
        Assert.Equal(TCModuleState.Clamped, cycler.CurrentState);
        Assert.Equal(ServiceResponseCode.Success, await MaintenanceHttp.PostAsync(_host, $"api/servicing/clamper/unclamp/{cycler.Name}"));
        Assert.Equal(TCModuleState.Unclamped, cycler.CurrentState);

        // The anonymous body is sent as JSON with X, Y and Z, and in simulation the hand ends
        // exactly at (10, 20, 5).
        Assert.Equal(ServiceResponseCode.Success, await MaintenanceHttp.PostAsync(_host, "api/servicing/arm/move", new { X = 10, Y = 20, Z = 5 }));
        Assert.Equal((10d, 20d, 5d), (hand.Position[Axis.X], hand.Position[Axis.Y], hand.Position[Axis.Z]));
        // Running the hand's Home sequence by name brings it back to (0, 0, 0).
        Assert.Equal(ServiceResponseCode.Success, await MaintenanceHttp.PostAsync(_host, "api/servicing/sequence/run", new { ModuleName = hand.Name, SequenceName = "Home" }));
        Assert.Equal((0d, 0d, 0d), (hand.Position[Axis.X], hand.Position[Axis.Y], hand.Position[Axis.Z]));
        Assert.Equal(ServiceResponseCode.Success, await MaintenanceHttp.PostAsync(_host, "api/servicing/gripper/home"));
        Assert.Equal(ServiceResponseCode.Success, await MaintenanceHttp.PostAsync(_host, $"api/servicing/drawer/{drawer.Name}/home"));
        Assert.Equal(DrawerModuleState.IdleRetracted, drawer.CurrentState);

        // SendAsync is used instead of PostAsync because the payload text has to be checked as
        // well; both properties are looked up case-insensitively for the reason given on
        // SendAsync.
        var unknown = await MaintenanceHttp.SendAsync(_host, HttpMethod.Post, "api/servicing/clamper/clamp/NoSuchModule");
        Assert.Equal(ServiceResponseCode.InternalServerError, unknown.GetValue("code", StringComparison.OrdinalIgnoreCase)!.ToObject<ServiceResponseCode>());
        Assert.Equal("Module does not exist.", unknown.GetValue("payload", StringComparison.OrdinalIgnoreCase)!.ToString());
    }

    [Fact]
    public async Task AnAutomaticHandCalibrationToADrawerSlotFindsThePlateAlongEachAxisAndItsSequencesAreSaved()
    {
        using var up = BringUp();
        var calibration = Get<IAutomaticHandCalibrationService>();
        var drawer = Assert.Single(Hardware.DrawerModules);
        // Slot 1 of the drawer gives a target name, which is joined to each prefix to form enum
        // member names such as HandSequencesRetrieveFrom plus the target; Enum.Parse throws if no
        // such member exists.
        string target = new PlatePositionAtDrawer(drawer, 1).GetTargetName();
        var keys = new[] { "RetrieveFrom", "StoreTo", "Scan" }.Select(name => Enum.Parse<SequenceCacheKey>($"HandSequences{name}{target}")).ToArray();
        // The simulation and slot status texts are kept so that finally can write them back
        // unchanged.
        string simulation = File.ReadAllText(SimulationPath);
        string slotsStatusPath = Path.Combine(AppContext.BaseDirectory, "Config", "DrawerSlotsStatus1.json");
        string slotsStatus = File.ReadAllText(slotsStatusPath);
        // Takes the three sequences before the calibration can overwrite them; it is disposed at
        // the end of the method, after finally has run.
        using var sequences = new SequenceFilesRestorer(Get<ICacheService>(), Get<IConfigFileSaver>(), keys);
        try
        {
            // the calibration plate put into slot 2 while the drawer is out, found there when it closes
            Assert.Equal(ServiceResponseCode.ModuleBooked, WithDrawerEjected(drawer, () =>
            {
                // Writes barcode CAL-PLATE-HAND at index 1 of the Drawer1 list in the simulation
                // file.
                SetPlate("Drawer1", 1, "CAL-PLATE-HAND");
                // While the drawer is out, the calibration is refused with ModuleBooked;
                // WithDrawerEjected then retracts the drawer.
                return calibration.CalibrateHandToDrawer(drawer.Name, 1);
            }));
            // With the drawer closed, the calibration is accepted with Ok and keeps running, so an
            // identical call right after is answered CommandInProgress.
            Assert.Equal(ServiceResponseCode.Ok, calibration.CalibrateHandToDrawer(drawer.Name, 1));
            Assert.Equal(ServiceResponseCode.CommandInProgress, calibration.CalibrateHandToDrawer(drawer.Name, 1));

            IDictionary<SequenceCacheKey, ModuleSequence> result = null;
            // Polls every 100 ms up to 300 times, about 30 seconds, until a result is no longer
            // null; every wait also requires that the single current state reports no error.
            for (int i = 0; i < 300 && (result = calibration.GetHandToModuleCalibrationResult()) is null; i++)
            {
                Assert.Equal(ServiceResponseCode.None, calibration.GetCurrentState().Single().ErrorCode);
                await Task.Delay(100);
            }

            // The result holds exactly the three keys of the slot, compared in sorted order.
            Assert.Equal(keys.OrderBy(k => k), result!.Keys.OrderBy(k => k));
            var shipped = Positions(sequences.Original(keys[0]));
            var taught = Positions(result[keys[0]]);
            // Each taught pickup coordinate may differ from the shipped one by at most 3; for
            // example, a shipped X of 100 accepts 97 to 103.
            Assert.All(new[] { "XPickupPlatePosition", "YPickupPlatePosition", "ZPickupPlatePosition" },
                name => Assert.InRange(taught[name], shipped[name] - 3, shipped[name] + 3));

            foreach (var (key, sequence) in result)
            {
                // Saves each taught sequence through the config saver under its key, the same path
                // the restorer uses.
                Get<IConfigFileSaver>().Save(sequence, key);
            }

            // A separate CacheService instance, not the host's, must read back the same pickup
            // positions for the retrieve sequence.
            Assert.Equal(taught, Positions(new CacheService().GetSequenceCacheItem<ModuleSequence>(keys[0])));
        }
        finally
        {
            // Cancelled in any case, whether the calibration finished, failed or timed out.
            calibration.CancelHandToModuleCalibration();
            // The simulation text is written back inside an eject and retract cycle, in the same
            // way the plate was placed.
            WithDrawerEjected(drawer, () =>
            {
                File.WriteAllText(SimulationPath, simulation);
                return ServiceResponseCode.Success;
            });
            File.WriteAllText(slotsStatusPath, slotsStatus);
        }
    }

    [Fact]
    public async Task AManualHandCalibrationJogsTheHandFromTheSlotsInitialPositionAndSavesItIntoTheSlotsSequenceFiles()
    {
        using var up = BringUp();
        var calibration = Get<IManualHandCalibrationService>();
        var drawer = Assert.Single(Hardware.DrawerModules);
        string target = new PlatePositionAtDrawer(drawer, 1).GetTargetName();
        var retrieve = Enum.Parse<SequenceCacheKey>($"HandSequencesRetrieveFrom{target}");
        using var sequences = new SequenceFilesRestorer(Get<ICacheService>(), Get<IConfigFileSaver>(), retrieve,
            Enum.Parse<SequenceCacheKey>($"HandSequencesStoreTo{target}"), Enum.Parse<SequenceCacheKey>($"HandSequencesScan{target}"));
        try
        {
            // Before any move to an initial position no calibration is in progress, so
            // SavePosition throws a ServiceResponseException carrying NoCalibrationInProgress.
            Assert.Equal(ServiceResponseCode.NoCalibrationInProgress, Assert.Throws<ServiceResponseException>(() => calibration.SavePosition()).ResponseCode);

            var shipped = Positions(sequences.Original(retrieve));
            var (x, y, z) = (shipped["XPickupPlatePosition"], shipped["YPickupPlatePosition"], shipped["ZPickupPlatePosition"]);
            var initial = await calibration.MoveToInitialPositionAsync(drawer.Name, 1);
            // The initial position uses the shipped pickup X, but the YInitialPosition and
            // ZInitialPosition values of the retrieve sequence, all compared as floats.
            Assert.Equal(((float)x, (float)shipped["YInitialPosition"], (float)shipped["ZInitialPosition"]), (initial.X, initial.Y, initial.Z));

            // Jogs by +1 in X, -1 in Y and -2 in Z from the pickup point; for example, pickup (50,
            // 60, 20) becomes (51, 59, 18).
            var jogged = await calibration.MoveHandAsync(new FloatPosition((float)x + 1, (float)y - 1, (float)z - 2));
            Assert.Equal((float)z - 2, jogged.Z);
            Assert.Equal(ServiceResponseCode.Success, calibration.SavePosition());

            var read = Positions(new CacheService().GetSequenceCacheItem<ModuleSequence>(retrieve));
            // The saved pickup coordinates match the jog, and ZInitialPosition reads 0 after the
            // save.
            Assert.Equal((x + 1, y - 1, z - 2, 0d),
                (read["XPickupPlatePosition"], read["YPickupPlatePosition"], read["ZPickupPlatePosition"], read["ZInitialPosition"]));
        }
        finally
        {
            // Cancels and homes the hand before the restorer, declared outside try, puts the
            // sequence files back.
            calibration.CancelCalibration();
            await Get<IHandCalibrationCommonOperationsService>().HomeHandAsync();
        }
    }

    [Fact]
    public async Task AGripperCalibrationGripsAtTheActivatedPositionAndSavesItIntoTheHandSettings()
    {
        using var up = BringUp();
        var calibration = Get<IHandGripperCalibrationService>();
        // Taken from the host's cache; in finally the shipped ActivatedPosition is set back on
        // this object and the settings file text is written back.
        var validated = Get<ICacheService>().GetHandModuleSettings().GripperSetting.AxisSetting[ArmAxes.X].ValidatedMoveSetting;
        double shipped = validated.ActivatedPosition;
        string settingsPath = Path.Combine(AppContext.BaseDirectory, "Config", "HandModuleSettings.json");
        string settingsText = File.ReadAllText(settingsPath);
        try
        {
            Assert.Equal(ServiceResponseCode.Ok, calibration.PrepareHandToCalibration(true));
            // One past MaxActivatedPosition is refused with the ArgumentOutOfRangeException code,
            // while 5 is accepted.
            Assert.Equal(ServiceResponseCode.ArgumentOutOfRangeException, await calibration.GripAsync(validated.MaxActivatedPosition + 1));
            Assert.Equal(ServiceResponseCode.Ok, await calibration.GripAsync(5));
            // The two out values are discarded; only the response code and the stored value are
            // checked.
            Assert.Equal(ServiceResponseCode.Ok, calibration.SaveActivatedPosition(5, out _, out _));

            // A separate CacheService instance must see 5 as the stored activated position.
            Assert.Equal(5, new CacheService().GetHandModuleSettings().GripperSetting.AxisSetting[ArmAxes.X].ValidatedMoveSetting.ActivatedPosition);
        }
        finally
        {
            validated.ActivatedPosition = shipped;
            File.WriteAllText(settingsPath, settingsText);
            // Leaves the hand ungripped for the tests that follow.
            Hardware.HandModule.UnGrip();
        }
    }

    [Fact]
    public void TheTransportLockPositionIsReadFromTheHandsSecureForTransportSequenceAndSet()
    {
        var transportLock = Get<ITransportLockCalibrationService>();
        // The sequence is read straight from its file rather than from the cache.
        var secureForTransport = JsonConvert.DeserializeObject<ModuleSequence>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Config", "Sequences", "HandSequencesSecureForTransport.json")));

        var shipped = transportLock.GetTransportLockCalibrationPosition(secureForTransport);
        // Sets X + 5, the same Y and Z = 12; reading from the returned sequence must give exactly
        // those values.
        var set = transportLock.SetTransportLockCalibrationPosition(secureForTransport, new Coordinates(shipped.X + 5, shipped.Y, 12));

        var read = transportLock.GetTransportLockCalibrationPosition(set);
        Assert.Equal((shipped.X + 5, shipped.Y, 12d), (read.X, read.Y, read.Z));
    }

    /// <summary>
    /// Brings the modules up as the start does, where no test of the fixture has (the test host runs no initializer);
    /// disposing shuts down again those it brought up, except the hand and the drawer, which the other tests of this
    /// class leave up too (the hand's shutdown leaves it unknown, not uninitialized).
    /// </summary>
    private Up BringUp()
    {
        var hand = Hardware.HandModule;
        // A faulted hand is cleared and homed by the error clearing service before its Ready state
        // is checked.
        if (hand.IsFaulted)
        {
            Get<IErrorClearingService>().ClearErrorsAndHome(hand);
        }

        if (hand.CurrentState != ModuleState.Ready)
        {
            hand.Initialize();
            hand.Home();
        }

        // Only modules initialized by this call register a shutdown here.
        var up = new Up();
        foreach (var drawer in Hardware.DrawerModules.Where(d => d.CurrentState == DrawerModuleState.Uninitialized))
        {
            Get<IDrawerInitializer>().PerformInitialization(drawer);
        }

        foreach (var cycler in Hardware.ThermoCyclerModules.Where(c => c.CurrentState == TCModuleState.Uninitialized))
        {
            Get<IThermoCyclerInitializer>().PerformInitialization(cycler);

            // its shutdown saves its statistics into its settings file
            string settingsPath = Path.Combine(AppContext.BaseDirectory, "Config", $"TCModuleSettings{cycler.ID + 1}.json");
            string settings = File.ReadAllText(settingsPath);
            up.ShutDowns.Add(() =>
            {
                cycler.ShutDown();
                File.WriteAllText(settingsPath, settings);
            });
        }

        if (Hardware.ImagerModule.CurrentState == ModuleState.Uninitialized)
        {
            Get<IImagerInitializer>().PerformInitialization();
            // The method group is bound to the module now and called when Up is disposed.
            up.ShutDowns.Add(Hardware.ImagerModule.Shutdown);
        }

        if (Hardware.PrimerRollerModule.CurrentState == PrimerRollerModuleState.Uninitialized)
        {
            Get<IPrimerRollerInitializer>().PerformInitialization();
            up.ShutDowns.Add(Hardware.PrimerRollerModule.Shutdown);
        }

        return up;
    }

    /// <summary>
    /// Retracts in finally, so the drawer is closed again even if the action throws; the action's
    /// code is returned.
    /// </summary>
    private static ServiceResponseCode WithDrawerEjected(IDrawerModule drawer, Func<ServiceResponseCode> action)
    {
        drawer.Eject();
        try
        {
            return action();
        }
        finally
        {
            drawer.Retract();
        }
    }

    /// <summary>
    /// The positions of a sequence's motor moves by step name (the first of a name).
    /// </summary>
    private static Dictionary<string, double> Positions(ModuleSequence sequence) =>
        sequence.Sequences.OfType<SequenceMotorMove>().GroupBy(m => m.Name).ToDictionary(g => g.Key, g => g.First().Position);

    private static void SetPlate(string device, int index, string barcode)
    {
        var simulation = JObject.Parse(File.ReadAllText(SimulationPath));
        // A null barcode writes a JSON null into the slot; the slot is the index-th element of the
        // device's list under Plates.
        simulation["Plates"]![device]![index] = barcode is null ? JValue.CreateNull() : new JValue(barcode);
        File.WriteAllText(SimulationPath, simulation.ToString());
    }

    private T Get<T>() => _host.App.Services.GetRequiredService<T>();

    private sealed class Up : IDisposable
    {
        public List<Action> ShutDowns { get; } = new();

        /// <summary>
        /// Runs the shutdowns in the order they were added: cyclers first, then imager, then primer
        /// roller.
        /// </summary>
        public void Dispose() => ShutDowns.ForEach(shutDown => shutDown());
    }

    /// <summary>
    /// Puts the hand's sequence files a calibration may write, and the host's cached sequences, back as shipped.
    /// </summary>
    private sealed class SequenceFilesRestorer : IDisposable
    {
        private readonly IConfigFileSaver _saver;
        /// <summary>
        /// Keeps, for each key, both the cached sequence object and the raw file text.
        /// </summary>
        private readonly Dictionary<SequenceCacheKey, (ModuleSequence Sequence, string Text)> _originals = new();

        public SequenceFilesRestorer(ICacheService cache, IConfigFileSaver saver, params SequenceCacheKey[] keys)
        {
            _saver = saver;
            foreach (var key in keys)
            {
                // Read in the constructor, so both reflect the state before the test changes
                // anything.
                _originals[key] = (cache.GetSequenceCacheItem<ModuleSequence>(key), File.ReadAllText(PathOf(key)));
            }
        }

        public ModuleSequence Original(SequenceCacheKey key) => _originals[key].Sequence;

        public void Dispose()
        {
            foreach (var (key, (sequence, text)) in _originals)
            {
                _saver.Save(sequence, key);
                // The file text is written after the save, so the file ends up exactly as it was
                // read.
                File.WriteAllText(PathOf(key), text);
            }
        }

        /// <summary>
        /// The file name is the enum member name plus .json.
        /// </summary>
        private static string PathOf(SequenceCacheKey key) => Path.Combine(AppContext.BaseDirectory, "Config", "Sequences", key + ".json");
    }
}

/// <summary>
/// Requests to the maintenance routes as the built-in service user, who holds the maintenance permission.
/// </summary>
internal static class MaintenanceHttp
{
    /// <summary>
    /// Defaults to the built-in service user; IsType fails the test if no token is granted.
    /// </summary>
    public static async Task<string> TokenAsync(FlashHost host, string user = "DPCRService", string password = "Service-1234")
    {
        var tokens = host.App.Services.GetRequiredService<ILocalTokenService>();
        return Assert.IsType<TokenGrantedResult<TokenResponse>>(await tokens.GetUserAccessTokenAsync(user, password)).Value.AccessToken;
    }

    /// <summary>
    /// The answer's JSON; its properties named as sent (a 500 answer of the error middleware names them in capitals).
    /// </summary>
    public static async Task<JObject> SendAsync(FlashHost host, HttpMethod method, string path, object body = null)
    {
        // A new token is requested for every call.
        var request = host.Request(method, path, await TokenAsync(host));
        if (body != null)
        {
            request.Content = new StringContent(JObject.FromObject(body).ToString(), System.Text.Encoding.UTF8, "application/json");
        }

        var response = await host.Client.SendAsync(request);
        // The body is parsed whatever the status, so an error response must also be JSON.
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    public static async Task<ServiceResponseCode> PostAsync(FlashHost host, string path, object body = null)
    {
        var json = await SendAsync(host, HttpMethod.Post, path, body);
        // The code property is found in any letter case.
        return json.GetValue("code", StringComparison.OrdinalIgnoreCase)!.ToObject<ServiceResponseCode>();
    }
}
