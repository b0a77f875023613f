/*
 * Runs the primer/roller's filling and roll calibrations, plate storing and priming, and roller
 * exchange on the simulated instrument, partly through services and partly over HTTP via
 * MaintenanceHttp. Plate presence is faked by editing the "Plates" object of Simulation.json
 * (SetPlate), since the simulated sensors read it. Each test keeps the file text it changes and
 * writes it back in finally. BringUp initializes the primer only when it is uninitialized and
 * reports whether it did, so that ShutDown shuts down only a primer the test itself started.
 */
using Flash.Common.ServiceResponse;
using Flash.Configuration.Microplate;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.MechanicalTeaching;
using Flash.DataModel.Microplate;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.DataModel.Tasks;
using Flash.Features.Business.Maintenance.Calibration.Abstractions;
using Flash.Features.Business.Maintenance.Calibration.Abstractions.Models;
using Flash.Features.Business.Maintenance.ExchangeRoller.Abstractions;
using Flash.Features.LowLevel.ApplicationLifecycle.Core;
using Flash.Module.PrimerRoller;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Storages.Cache.Core;
using Flash.Storages.MicroplateStore.Abstractions;
using Flash.Storages.PlateStore.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.Motor;

namespace Flash.Tests;

/// <summary>
/// The primer/roller's calibrations and roller exchange on the simulated instrument. Each test leaves the primer
/// without a plate and, when it had to initialize it, shut down again: as it found it.
/// </summary>
[Collection(FlashHostCollection.Name)]
public class PrimerRollerTests
{
    /// <summary>
    /// Simulation.json under the output's Config folder; its "Plates" object tells the simulated
    /// sensors which plates are where.
    /// </summary>
    private static readonly string SimulationPath = Path.Combine(AppContext.BaseDirectory, "Config", "Simulation.json");

    /// <summary>
    /// The save endpoints write the calibrations here, so the test keeps the text and puts it back
    /// afterwards.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "Config", "PrimerRollerModuleSettings.json");

    private readonly FlashHost _host;

    public PrimerRollerTests(FlashHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task AFillingAndARollCalibrationRunOnAPlateInThePrimerAndTheirSavedValuesAreReadBackFromTheSettings()
    {
        var filling = Get<IPrimerFillingCalibrationService>();
        var roll = Get<IPrimerRollCalibrationService>();
        var primer = Get<IHardwareInfo>().PrimerRollerModule;
        var settings = Get<ICacheService>().GetPrimerRollerModuleSettings();
        // Filling calibration changes Axis1's firmware HomeOffset and TravelCurrent on the host's
        // cached settings object; their values are kept to be put back in finally.
        var firmware = settings.FillSetting.AxisSetting[ArmAxes.Axis1].Firmware;
        var (offset, current) = (firmware.HomeOffset, firmware.TravelCurrent);
        string settingsText = File.ReadAllText(SettingsPath);
        string simulation = File.ReadAllText(SimulationPath);
        // Offset 7 and current 0.8 are the values that are read back after saving.
        var fillingSettings = new FillingCalibrationSettings { Offset = 7, MotorTravelCurrent = 0.8f, Destination = 10, Velocity = 5, Acceleration = 50 };
        bool initialized = false;
        try
        {
            initialized = BringUp(primer);
            // With no plate in the primer, filling calibration is refused with this code.
            Assert.Equal(ServiceResponseCode.ThereIsNoPlateOnPrimerRollerNeeded243, await filling.StartCalibrationAsync(fillingSettings));

            SetPrimerPlate("CAL-PLATE-1");
            // Unclamped before filling. Afterwards the status reports isUnClamped false, so the
            // primer ends up clamped again.
            primer.UnClamp();
            Assert.Equal(ServiceResponseCode.Success, await filling.StartCalibrationAsync(fillingSettings));
            Assert.Equal(ServiceResponseCode.Success, await roll.StartCalibrationAsync(new RollCalibrationSettings { Offset = 1.5, Force = 40 }));
            // Expected status: plate detected, clamped, no calibration running, and both the
            // filling and the roll calibration Success and Done.
            var status = (await MaintenanceHttp.SendAsync(_host, HttpMethod.Get, "api/calibration/primer/status"))["payload"]!;
            Assert.Equal((true, false, false, ServiceResponseCode.Success, TaskState.Done, false, ServiceResponseCode.Success, TaskState.Done),
                (status.Value<bool>("isPlateDetected"), status.Value<bool>("isUnClamped"), status.Value<bool>("isFillingCalibrating"),
                    status["fillingResult"]!.ToObject<ServiceResponseCode>(), status["fillingStatus"]!.ToObject<TaskState>(),
                    status.Value<bool>("isRollCalibrating"), status["rollResult"]!.ToObject<ServiceResponseCode>(),
                    status["rollStatus"]!.ToObject<TaskState>()));

            Assert.Equal(ServiceResponseCode.Success, await MaintenanceHttp.PostAsync(_host, "api/calibration/primer/save/filling"));
            Assert.Equal(ServiceResponseCode.Success, await MaintenanceHttp.PostAsync(_host, "api/calibration/primer/save/roll"));

            // A new CacheService is used instead of the host's, so these values are the ones the
            // save wrote.
            var read = new CacheService().GetPrimerRollerModuleSettings();
            // HomeOffset is a short, so offset 7 compares as (short)7.
            Assert.Equal((short)7, read.FillSetting.AxisSetting[ArmAxes.Axis1].Firmware.HomeOffset);
            Assert.Equal(0.8f, read.FillSetting.AxisSetting[ArmAxes.Axis1].Firmware.TravelCurrent);
            Assert.Equal((1.5, 40), (read.RollCalibration.Offset, read.RollCalibration.Force));

            // After saving, no filling calibration is in progress any more.
            Assert.Equal(ServiceResponseCode.NoCalibrationInProgress, filling.SaveCalibration(out _, out _));
        }
        finally
        {
            (firmware.HomeOffset, firmware.TravelCurrent) = (offset, current);
            // The roll calibration the save put into the host's cached settings is set back to
            // null.
            settings.RollCalibration = null;
            File.WriteAllText(SettingsPath, settingsText);
            File.WriteAllText(SimulationPath, simulation);
            // Runs last, after the files are restored, and only if BringUp initialized the primer.
            ShutDown(primer, initialized);
        }
    }

    [Fact]
    public async Task APlateIsStoredInThePrimerPrimedWithAVelocityProfileOfItsPlateTypeAndReturnedOverApiServicingPrimerRoller()
    {
        // Matched only by the ^barcode$ pattern of the reference added below.
        const string barcode = "PRIME-TEST-0001";
        var primer = Get<IHardwareInfo>().PrimerRollerModule;
        var tracker = Get<IBarcodesTracker>();
        var microplates = Get<IMicroplateReferenceRepository>();
        var references = microplates.GetAll();
        string simulation = File.ReadAllText(SimulationPath);
        bool initialized = false;
        try
        {
            initialized = BringUp(primer);
            // Before any drawer holds the barcode, storing fails with
            // PlatePositionAtDrawerNotFound810.
            Assert.Equal(ServiceResponseCode.PlatePositionAtDrawerNotFound810, await MaintenanceHttp.PostAsync(_host, $"api/servicing/primer-roller/store/{barcode}"));

            // an empty slot (index 1) of drawer 1 gets the plate, its barcode known as the drawer scan finds it
            SetPlate("Drawer1", 1, barcode);
            // Drawer index 0 is Drawer1, so the tracker now sees the barcode at slot 1, where the
            // simulation has just put it.
            tracker.SetPlateBarcodeAt(0, 1, barcode);
            // Adds a reference whose pattern matches only this barcode, with one profile
            // "prime-test" of a single waypoint; finally puts back the original list.
            microplates.ReplaceAll(references.Append(new MicroplateReference
            {
                Name = "Priming test plate", BarcodePattern = $"^{barcode}$", VelocityProfiles = new List<VelocityProfile>
                {
                    new() { Uuid = "prime-test", Name = "Prime test", Waypoints = new List<FlashMotorTarget> { new() { Position = 10, Velocity = 5, Acceleration = 50 } } }
                }
            }).ToList());

            // Storing clamps the plate in the primer and the tracker records it under the primer's
            // name.
            Assert.Equal(ServiceResponseCode.Success, await MaintenanceHttp.PostAsync(_host, $"api/servicing/primer-roller/store/{barcode}"));
            Assert.Equal(PrimerRollerModuleState.Clamped, primer.CurrentState);
            Assert.Equal(barcode, tracker.GetPlateInfo(primer.Name)?.Barcode);
            // The simulation moves the plate from drawer slot 1 to the primer (Fill, index 0), as
            // the hand did.
            SetPlate("Drawer1", 1, null);
            SetPlate("Fill", 0, barcode);

            // An unknown profile Uuid gives NotFound. Running the known profile leaves the primer
            // clamped.
            Assert.Equal(ServiceResponseCode.NotFound, await MaintenanceHttp.PostAsync(_host, "api/servicing/primer-roller/run/no-such-profile"));
            Assert.Equal(ServiceResponseCode.Success, await MaintenanceHttp.PostAsync(_host, "api/servicing/primer-roller/run/prime-test"));
            Assert.Equal(PrimerRollerModuleState.Clamped, primer.CurrentState);

            // Returning empties the primer in the tracker and puts the barcode back in drawer 0,
            // slot 1; the positions are compared by target name.
            Assert.Equal(ServiceResponseCode.Success, await MaintenanceHttp.PostAsync(_host, $"api/servicing/primer-roller/return/{barcode}"));
            Assert.Null(tracker.GetPlateInfo(primer.Name));
            Assert.Equal(new PlatePositionAtDrawer(Get<IHardwareInfo>().DrawerModules[0], 1).GetTargetName(), tracker.SearchBarcodeInDrawer(barcode)?.GetTargetName());
        }
        finally
        {
            File.WriteAllText(SimulationPath, simulation);
            microplates.ReplaceAll(references);
            // Clears the tracker's slot, which the simulation file restore does not touch.
            tracker.SetPlateBarcodeAt(0, 1, null);
            // A test stopped midway may leave the primer unclamped, so it is clamped before a
            // possible shutdown.
            if (primer.CurrentState == PrimerRollerModuleState.Unclamped)
            {
                primer.Clamp();
            }

            ShutDown(primer, initialized);
        }
    }

    [Fact]
    public async Task TheRollerExchangeRefusesAPrimerWithAPlateThenRunsStartBackFrontAndFinish()
    {
        var exchange = Get<IExchangeRollerService>();
        var primer = Get<IHardwareInfo>().PrimerRollerModule;
        string simulation = File.ReadAllText(SimulationPath);
        bool initialized = false;
        try
        {
            initialized = BringUp(primer);
            SetPrimerPlate("EXCHANGE-PLATE-1");
            // With a plate in the primer the exchange does not start and answers
            // Failed_MaintenanceCommandNotExists.
            Assert.Equal(ServiceResponseCode.Failed_MaintenanceCommandNotExists, await exchange.StartExchangeRollerProcessAsync());
            SetPrimerPlate(null);

            // Order: start, which unclamps; move to the back, still unclamped; move back to the
            // front; then homing clamps the primer again and leaves it booked by no one.
            Assert.Equal(ServiceResponseCode.Success, await exchange.StartExchangeRollerProcessAsync());
            Assert.Equal(PrimerRollerModuleState.Unclamped, primer.CurrentState);
            Assert.Equal(ServiceResponseCode.Success, await exchange.MoveRollerToBackAsync());
            Assert.Equal(PrimerRollerModuleState.Unclamped, primer.CurrentState);
            Assert.Equal(ServiceResponseCode.Success, await exchange.MoveRollerBackToFrontAsync());
            Assert.Equal(ServiceResponseCode.Success, exchange.HomePrimerModule());

            Assert.Equal(PrimerRollerModuleState.Clamped, primer.CurrentState);
            Assert.Null(primer.BookedBy);
        }
        finally
        {
            File.WriteAllText(SimulationPath, simulation);
            ShutDown(primer, initialized);
        }
    }

    /// <summary>
    /// Initializes the primer as the start does (it homes clamped) unless a test of the fixture has.
    /// </summary>
    private bool BringUp(IPrimerRollerModule primer)
    {
        // Only UnInitialized triggers initialization. A primer that an earlier test of the fixture
        // already initialized is used as it is, and in either case it must be Clamped.
        bool initialize = primer.CurrentState == PrimerRollerModuleState.UnInitialized;
        if (initialize)
        {
            // Built from the host's own services and run directly, as at start.
            new PrimerRollerInitializer(Get<IHardwareInfo>(), Get<ICSWLogger>(), Get<ICacheService>()).PerformInitialization();
        }

        Assert.Equal(PrimerRollerModuleState.Clamped, primer.CurrentState);
        return initialize;
    }

    private static void ShutDown(IPrimerRollerModule primer, bool initialized)
    {
        // Also skips a primer that is already uninitialized, so Shutdown is not called twice.
        if (initialized && primer.CurrentState != PrimerRollerModuleState.UnInitialized)
        {
            primer.Shutdown();
        }
    }

    /// <summary>
    /// The primer's plate place in the simulation is device "Fill", index 0.
    /// </summary>
    private static void SetPrimerPlate(string barcode) => SetPlate("Fill", 0, barcode);

    /// <summary>
    /// Places (or with null takes away) a plate the simulated sensors see: stands for the plate moves of the hand until
    /// the simulation follows them.
    /// </summary>
    private static void SetPlate(string device, int index, string barcode)
    {
        // The file is parsed on each call so earlier edits are kept. The device's array must
        // already hold the index, or the assignment throws.
        var simulation = JObject.Parse(File.ReadAllText(SimulationPath));
        simulation["Plates"]![device]![index] = barcode is null ? JValue.CreateNull() : new JValue(barcode);
        File.WriteAllText(SimulationPath, simulation.ToString());
    }

    /// <summary>
    /// Resolves from the host's root provider, so scoped services cannot be used here.
    /// </summary>
    private T Get<T>() => _host.App.Services.GetRequiredService<T>();
}
