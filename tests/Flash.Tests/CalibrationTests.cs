/*
 * Integration tests that drive the simulated thermocycler through calibration and servicing,
 * partly over the shared host's HTTP routes and partly by calling resolved services directly. The
 * constructor points the removable disk at a fresh temporary directory, and Dispose restores the
 * previous settings and deletes that directory. Plates are placed by editing the simulation JSON
 * file. The file's text is captured when the test instance is built and written back by
 * RemovePlateFromCycler in every test's finally block. Log checks measure the log file's length
 * before an action and read only what was written after it.
 */
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Configuration;
using Flash.DataModel.Modules;
using Flash.Features.Business.Maintenance.Calibration.Abstractions;
using Flash.Features.Business.Maintenance.Calibration.Abstractions.Models;
using Flash.Features.Business.Maintenance.ErrorClearing.Abstractions;
using Flash.Features.Business.Maintenance.Servicing.Abstractions;
using Flash.Features.LowLevel.ApplicationLifecycle.Core;
using Flash.Module.Thermocycler;
using Flash.NorvoLio.Client.Dtos;
using Flash.NorvoLio.Client.Services.Interfaces;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Storages.PlateStore.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Talbetra.Flash.Common.Logger;

namespace Flash.Tests;

/// <summary>
/// Thermocycler calibration (api/calibration/cycler) and servicing (api/servicing/cycler) on the simulated cycler.
/// Each test puts a calibration plate in the cycler (Config/Simulation.json and the barcodes tracker) and leaves the
/// cycler without a plate.
/// </summary>
[Collection(FlashHostCollection.Name)]
public class CalibrationTests : IDisposable
{
    private const string Barcode = "SIM-PLATE-0001";
    private static readonly string SimulationPath = Path.Combine(AppContext.BaseDirectory, "Config", "Simulation.json");

    private readonly FlashHost _host;
    /// <summary>
    /// Unique per test instance, since xUnit builds a new instance for each test; reports and heat
    /// log backups land here.
    /// </summary>
    private readonly string _disk = Path.Combine(Path.GetTempPath(), "flash-tests-disk-" + Guid.NewGuid().ToString("N"));
    private readonly RemovableDiskSettings _shippedDisk;
    // the simulated hand moves plates in the simulation file (a store, a return): it is put back as it was
    private readonly string _simulation = File.ReadAllText(SimulationPath);

    public CalibrationTests(FlashHost host)
    {
        _host = host;
        // Captured before the overwrite below, so Dispose can put the previous settings back.
        _shippedDisk = Cache.GetRemovableDiskSettings();
        Directory.CreateDirectory(_disk);
        Cache.SetConfigCacheItem(ConfigCacheKey.RemovableDiskSettings, new RemovableDiskSettings { RootDirectory = _disk });
    }

    private IHardwareInfo Hardware => Get<IHardwareInfo>();

    private ICacheService Cache => Get<ICacheService>();

    [Fact]
    public async Task ACalibrationPlateIsStoredCalibratedWithAReportSavedToTheRemovableDiskAdjustedAndReturned()
    {
        var cycler = BringUpCycler();
        BringUpHandAndDrawer();
        var calibration = Get<IThermocycleCalibrationService>();
        var token = await TokenAsync();
        try
        {
            // Reports are removed before the calibration and again in the finally block, so no
            // report outlives this test.
            Assert.Equal(ServiceResponseCode.Success, await PostAsync("api/calibration/cycler/remove-reports", token));
            var store = new JObject { ["Barcode"] = Barcode, ["ModuleName"] = cycler.Name };
            Assert.Equal(ServiceResponseCode.Success, await PostAsync("api/calibration/cycler/store", token, store));
            // The store route records the plate in the barcodes tracker and marks a calibration as
            // in progress, which the finally block has to stop again.
            Assert.Equal(Barcode, Get<IBarcodesTracker>().GetPlateInfo(cycler.Name).Barcode);
            Assert.True(Get<ICalibrationStatusService>().IsCalibrationInProgress);
            // The tracker now holds the plate in the cycler; this makes the simulation file agree.
            PutPlate("Cycler1");

            // Length before the run, so ReadLogFrom returns only the lines the calibration writes.
            long logLength = new FileInfo(LogPath).Length;
            var (code, result) = await calibration.StartThermoCalibrationAsync(cycler.Name);
            Assert.Equal(ServiceResponseCode.Success, code);
            Assert.Contains("calibration cartridge disabled", ReadLogFrom(logLength));
            Assert.Equal(cycler.ThermoController.GetSerialNumber(), result.CyclerSerialNumber);
            Assert.Equal(Barcode, Assert.Single(result.MaintenanceOutputs).CartridgeBarcode);
            Assert.True(result.GenerateCyclerCalibrationReportSuccess);

            Assert.Equal(ServiceResponseCode.Success, await PostAsync("api/calibration/cycler/save-report", token));
            // The temporary disk starts empty, so exactly one PDF must appear; its raw text has to
            // show the PDF header and the barcode.
            var report = Assert.Single(Directory.GetFiles(_disk, "*.pdf"));
            Assert.StartsWith("%PDF-", File.ReadAllText(report));
            Assert.Contains(Barcode, File.ReadAllText(report));

            Assert.Equal(ServiceResponseCode.Success, await PostAsync($"api/calibration/cycler/adjust/{cycler.Name}", token));
            Assert.Equal(TCModuleState.Clamped, cycler.CurrentState);
            Assert.Null(cycler.BookedBy);

            // a return refused while the drawer is open moves nothing: the plate stays tracked in the cycler for the next one
            Hardware.DrawerModules[0].Eject();
            Assert.NotEqual(ServiceResponseCode.Success, await PostAsync($"api/calibration/cycler/return/{cycler.Name}", token));
            Assert.Equal(Barcode, Get<IBarcodesTracker>().GetPlateInfo(cycler.Name)?.Barcode);
            Hardware.DrawerModules[0].Retract();
            // With the drawer retracted again, the same return succeeds and the tracker no longer
            // knows a plate in the cycler.
            Assert.Equal(ServiceResponseCode.Success, await PostAsync($"api/calibration/cycler/return/{cycler.Name}", token));
            Assert.Null(Get<IBarcodesTracker>().GetPlateInfo(cycler.Name));
        }
        finally
        {
            // Runs even after a failed assertion, so the next test finds the simulation file, the
            // tracker and the clamp as they were.
            RemovePlateFromCycler(cycler);
            Get<ICalibrationStatusService>().SetCalibrationStopped();
            Get<IThermocyclerCalibrationReportService>().RemoveReportFiles();
        }
    }

    [Fact]
    public async Task AnAbortCancelsARunningCalibration()
    {
        var calibration = Get<IThermocycleCalibrationService>();
        // The plate is set up directly, without the store route, so the hand and drawer are not
        // brought up here.
        var cycler = PutCalibrationPlateInCycler();
        try
        {
            long logLength = new FileInfo(LogPath).Length;
            // Not awaited yet: the run gets 500 ms to get going before the cancel, then is awaited
            // for its result.
            var run = calibration.StartThermoCalibrationAsync(cycler.Name);
            await Task.Delay(500);
            Assert.Equal(ServiceResponseCode.Success, await calibration.CancelThermoCalibrationAsync());
            var (_, result) = await run;
            // A cancelled run produces no maintenance outputs, yet still logs the cartridge being
            // disabled.
            Assert.Null(result.MaintenanceOutputs);
            Assert.Contains("calibration cartridge disabled", ReadLogFrom(logLength));
        }
        finally
        {
            RemovePlateFromCycler(cycler);
        }
    }

    [Fact]
    public async Task AServicingPlateIsHeatedToTheTargetUntilCancelledAndItsHeatLogsAreBackedUpToTheRemovableDisk()
    {
        var cycler = BringUpCycler();
        BringUpHandAndDrawer();
        var servicing = Get<IThermocyclerServicingService>();
        var token = await TokenAsync();
        try
        {
            // a faulted cycler refuses the store (the route clears and homes it first); homed, it stands clamped as the start leaves it
            cycler.SetFault(ServiceResponseCode.CyclerDriverError);
            // Called directly on the service, the move returns the cycler's fault code instead of
            // moving the plate.
            Assert.Equal(ServiceResponseCode.CyclerDriverError, await servicing.MovePlateToCyclerAsync(Barcode, cycler.Name));
            Assert.True(Get<IErrorClearingService>().ClearErrorsAndHome(cycler));
            Assert.Equal(TCModuleState.Clamped, cycler.CurrentState);

            // Measured before the store, so the check below covers only what the store route
            // logged.
            long logLength = new FileInfo(LogPath).Length;
            var store = new JObject { ["Barcode"] = Barcode, ["ModuleName"] = cycler.Name };
            Assert.Equal(ServiceResponseCode.Success, await PostAsync("api/servicing/cycler/store", token, store));
            Assert.DoesNotContain($"moving plate {Barcode} to {cycler.Name} failed", ReadLogFrom(logLength));
            Assert.Equal(TCModuleState.Clamped, cycler.CurrentState);
            Assert.True(cycler.HasPlate());
            Assert.Equal(Barcode, await GetPayloadAsync<string>("api/servicing/cycler/info/plate", token));
            // While servicing holds the cycler, a calibration start is refused with the code named
            // for another servicing command.
            Assert.Equal(ServiceResponseCode.ThereIsOtherServicingCommandInProgress813,
                (await Get<IThermocycleCalibrationService>().StartThermoCalibrationAsync(cycler.Name)).Item1);

            // The target of 30 is what the polling loop and the exact reading check below compare
            // against.
            var heat = new JObject { ["TargetTemperature"] = 30, ["RampingSpeed"] = 10, ["Duration"] = 600 };
            Assert.Equal(ServiceResponseCode.Success, await PostAsync("api/servicing/cycler/heating/start", token, heat));
            // Polls every 100 ms for at most 10 s; the Assert.Equal that follows needs the reading
            // to be exactly 30, not just at or above it, so the simulated heater has to settle on
            // the target.
            var reached = DateTime.Now.AddSeconds(10);
            while (cycler.GetThermoTemperature() < 30 && DateTime.Now < reached)
            {
                await Task.Delay(100);
            }

            Assert.Equal(30f, cycler.GetThermoTemperature());
            Assert.True(await GetPayloadAsync<bool>("api/servicing/cycler/heating/info", token));
            Assert.Equal(ServiceResponseCode.Success, await PostAsync("api/servicing/cycler/heating/cancel", token));
            Assert.False(servicing.IsHeating(cycler.Name));

            var backup = new JObject { ["ModuleName"] = cycler.Name };
            // The backup writes CSV files, named with the module name and an underscore, into the
            // temporary disk.
            Assert.Equal(ServiceResponseCode.Success, await PostAsync("api/servicing/cycler/heating/backup-logs", token, backup));
            Assert.NotEmpty(Directory.GetFiles(_disk, $"{cycler.Name}_*.csv"));

            // The return clears the selected module, leaves the cycler clamped and empty, and puts
            // the plate back in drawer slot 0.
            Assert.Equal(ServiceResponseCode.Success, await PostAsync($"api/servicing/cycler/return/{cycler.Name}", token));
            Assert.Null(servicing.GetSelectedModuleName(cycler.Name));
            Assert.Equal(TCModuleState.Clamped, cycler.CurrentState);
            Assert.False(cycler.HasPlate());
            Assert.Equal(0, Get<IBarcodesTracker>().SearchBarcodeInDrawer(Barcode).DrawerSlot);
        }
        finally
        {
            RemovePlateFromCycler(cycler);
        }
    }

    /// <summary>
    /// Restores the removable disk settings captured in the constructor and deletes the temporary
    /// directory with everything in it.
    /// </summary>
    public void Dispose()
    {
        Cache.SetConfigCacheItem(ConfigCacheKey.RemovableDiskSettings, _shippedDisk);
        Directory.Delete(_disk, true);
    }

    private ITCModule BringUpCycler()
    {
        // Assert.Single fails the test unless the simulated hardware has exactly one cycler.
        var cycler = Assert.Single(Hardware.ThermoCyclerModules);
        // Initialization runs only when needed, so a cycler left ready by an earlier test is
        // reused as is.
        if (cycler.CurrentState == TCModuleState.Uninitialized || cycler.IsFaulted)
        {
            new ThermoCyclerInitializer(Hardware, Cache, Get<ICSWLogger>()).PerformInitialization(cycler);
        }

        return cycler;
    }

    /// <summary>
    /// The hand homed and the drawer retracted, the calibration plate known in its first slot and put there.
    /// </summary>
    private void BringUpHandAndDrawer()
    {
        var hand = Hardware.HandModule;
        // A hand in any state other than Ready is initialized and then homed.
        if (hand.CurrentState != Flash.Module.Common.States.ModuleState.Ready)
        {
            hand.Initialize();
            hand.Home();
        }

        var drawer = Hardware.DrawerModules[0];
        // An ejected drawer only needs a retract; any state other than retracted or ejected gets a
        // full initialization.
        if (drawer.CurrentState == DrawerModuleState.IdleEjected)
        {
            drawer.Retract();
        }
        else if (drawer.CurrentState != DrawerModuleState.IdleRetracted)
        {
            new DrawerInitializer(Hardware, Cache, Get<ICSWLogger>()).PerformInitialization(drawer);
        }

        // The tracker and the simulation file both get the plate in the drawer's first slot, so
        // the two agree before a store.
        Get<IBarcodesTracker>().SetPlateBarcodeAt(0, 0, Barcode);
        PutPlate("Drawer1");
    }

    /// <summary>
    /// The cycler holds the calibration plate, clamped, as a store leaves it.
    /// </summary>
    private ITCModule PutCalibrationPlateInCycler()
    {
        var cycler = BringUpCycler();
        PutPlate("Cycler1");
        var drawer = Hardware.DrawerModules[0];
        // Registers the plate in the cycler, with drawer slot 0 as its drawer position.
        Get<IBarcodesTracker>().ReportPlatePosition(cycler.Name,
            new Flash.DataModel.Plates.PlateInfo(Barcode, null, null, new Flash.DataModel.Plates.PlatePositionAtDrawer(drawer, 0)));
        cycler.ClampCartridge();
        return cycler;
    }

    private void RemovePlateFromCycler(ITCModule cycler)
    {
        // Writes back the text captured at construction, undoing every PutPlate and every plate
        // move the simulated hand made in the file.
        File.WriteAllText(SimulationPath, _simulation);
        Get<IBarcodesTracker>().PlateLeftModule(Barcode);
        // Unclamps only a clamped cycler, so a cycler left in another state is not moved.
        if (cycler.CurrentState == TCModuleState.Clamped)
        {
            cycler.UnClamp();
        }
    }

    private string LogPath => Path.Combine(_host.LogDirectory, "Flash.log");

    private string ReadLogFrom(long offset)
    {
        // FileShare.ReadWrite lets the file be opened while the logger still holds it open for
        // writing.
        using var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Skips what was in the file before the measured offset.
        stream.Seek(offset, SeekOrigin.Begin);
        return new StreamReader(stream).ReadToEnd();
    }

    // the calibration plate at the first index of the device in the simulation file
    private static void PutPlate(string device)
    {
        var simulation = JObject.Parse(File.ReadAllText(SimulationPath));
        // Overwrites index 0 of the device's array under Plates; the other entries stay as they
        // are.
        simulation["Plates"]![device]![0] = Barcode;
        File.WriteAllText(SimulationPath, simulation.ToString());
    }

    private async Task<string> TokenAsync()
    {
        var tokens = Get<ILocalTokenService>();
        // Logs in as the service user; IsType fails the test unless the result is a granted token,
        // and only its access token is kept.
        return Assert.IsType<TokenGrantedResult<TokenResponse>>(await tokens.GetUserAccessTokenAsync("DPCRService", "Service-1234")).Value.AccessToken;
    }

    private async Task<ServiceResponseCode> PostAsync(string path, string token, JObject body = null)
    {
        var request = _host.Request(HttpMethod.Post, path, token);
        request.Content = new StringContent((body ?? new JObject()).ToString(), System.Text.Encoding.UTF8, "application/json");
        var response = await _host.Client.SendAsync(request);
        // A non-success HTTP status throws here. A refused action, such as the return with the
        // drawer open, must therefore come back with a success status and a non-success code in
        // its body.
        response.EnsureSuccessStatusCode();
        var json = JObject.Parse(await response.Content.ReadAsStringAsync());
        // The code property is matched case-insensitively and converted to ServiceResponseCode.
        return json.GetValue("code", StringComparison.OrdinalIgnoreCase)!.ToObject<ServiceResponseCode>();
    }

    private async Task<T> GetPayloadAsync<T>(string path, string token)
    {
        var response = await _host.Client.SendAsync(_host.Request(HttpMethod.Get, path, token));
        response.EnsureSuccessStatusCode();
        var json = JObject.Parse(await response.Content.ReadAsStringAsync());
        return json.GetValue("payload", StringComparison.OrdinalIgnoreCase)!.ToObject<T>();
    }

    /// <summary>
    /// Resolves from the host's root provider on each call; GetRequiredService throws when the type
    /// is not registered.
    /// </summary>
    private T Get<T>() => _host.App.Services.GetRequiredService<T>();
}
