using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.MechanicalTeaching;
using Flash.DataModel.Modules;
using Flash.DataModel.Tasks;
using Flash.Features.Business.Maintenance.Calibration.Abstractions;
using Flash.Features.Business.Maintenance.Calibration.Abstractions.Models;
using Flash.Features.Business.Maintenance.ExchangeRoller.Abstractions;
using Flash.Features.LowLevel.ApplicationLifecycle.Core;
using Flash.Module.PrimerRoller;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Storages.Cache.Core;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Arm;

namespace Flash.Tests;

/// <summary>
/// The primer/roller's calibrations and roller exchange on the simulated instrument. Each test leaves the primer
/// without a plate and, when it had to initialize it, shut down again: as it found it.
/// </summary>
[Collection(FlashHostCollection.Name)]
public class PrimerRollerTests
{
    private static readonly string SimulationPath = Path.Combine(AppContext.BaseDirectory, "Config", "Simulation.json");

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
        var firmware = settings.FillSetting.AxisSetting[ArmAxes.Axis1].Firmware;
        var (offset, current) = (firmware.HomeOffset, firmware.TravelCurrent);
        var fillingSettings = new FillingCalibrationSettings { Offset = 7, MotorTravelCurrent = 0.8f, Destination = 10, Velocity = 5, Acceleration = 50 };
        bool initialized = false;
        try
        {
            initialized = BringUp(primer);
            Assert.Equal(ServiceResponseCode.ThereIsNoPlateOnPrimerRollerNeeded243, await filling.StartCalibrationAsync(fillingSettings));

            SetPrimerPlate("CAL-PLATE-1");
            primer.UnClamp();
            Assert.Equal(ServiceResponseCode.Success, await filling.StartCalibrationAsync(fillingSettings));
            Assert.Equal(new PrimerFillingCalibrationState(true, false, false, ServiceResponseCode.Success, TaskState.Done),
                filling.GetCurrentCalibrationState());
            Assert.Equal(ServiceResponseCode.Success, await roll.StartCalibrationAsync(new RollCalibrationSettings { Offset = 1.5, Force = 40 }));
            Assert.Equal(new PrimerRollCalibrationState(false, ServiceResponseCode.Success, TaskState.Done), roll.GetCurrentCalibrationState());

            Assert.Equal(ServiceResponseCode.Success, filling.SaveCalibration(out var before, out var after));
            Assert.Contains($"\"HomeOffset\":{offset}", before);
            Assert.Contains("\"HomeOffset\":7", after);
            Assert.Equal(ServiceResponseCode.Success, roll.SaveCalibration(out before, out after));
            Assert.Equal("null", before);

            var read = new CacheService().GetPrimerRollerModuleSettings();
            Assert.Equal((short)7, read.FillSetting.AxisSetting[ArmAxes.Axis1].Firmware.HomeOffset);
            Assert.Equal(0.8f, read.FillSetting.AxisSetting[ArmAxes.Axis1].Firmware.TravelCurrent);
            Assert.Equal((1.5, 40), (read.RollCalibration.Offset, read.RollCalibration.Force));

            Assert.Equal(ServiceResponseCode.NoCalibrationInProgress, filling.SaveCalibration(out _, out _));
        }
        finally
        {
            (firmware.HomeOffset, firmware.TravelCurrent) = (offset, current);
            settings.RollCalibration = null;
            Get<IConfigFileSaver>().Save(settings, ConfigCacheKey.PrimerRollerModuleSettings);
            SetPrimerPlate(null);
            ShutDown(primer, initialized);
        }
    }

    [Fact]
    public async Task TheRollerExchangeRefusesAPrimerWithAPlateThenRunsStartBackFrontAndFinish()
    {
        var exchange = Get<IExchangeRollerService>();
        var primer = Get<IHardwareInfo>().PrimerRollerModule;
        bool initialized = false;
        try
        {
            initialized = BringUp(primer);
            SetPrimerPlate("EXCHANGE-PLATE-1");
            Assert.Equal(ServiceResponseCode.Failed_MaintenanceCommandNotExists, await exchange.StartExchangeRollerProcessAsync());
            SetPrimerPlate(null);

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
            SetPrimerPlate(null);
            ShutDown(primer, initialized);
        }
    }

    /// <summary>
    /// Initializes the primer as the start does (it homes clamped) unless a test of the fixture has.
    /// </summary>
    private bool BringUp(IPrimerRollerModule primer)
    {
        bool initialize = primer.CurrentState == PrimerRollerModuleState.UnInitialized;
        if (initialize)
        {
            new PrimerRollerInitializer(Get<IHardwareInfo>(), Get<ICSWLogger>(), Get<ICacheService>()).PerformInitialization();
        }

        Assert.Equal(PrimerRollerModuleState.Clamped, primer.CurrentState);
        return initialize;
    }

    private static void ShutDown(IPrimerRollerModule primer, bool initialized)
    {
        if (initialized && primer.CurrentState != PrimerRollerModuleState.UnInitialized)
        {
            primer.Shutdown();
        }
    }

    private static void SetPrimerPlate(string barcode)
    {
        var simulation = JObject.Parse(File.ReadAllText(SimulationPath));
        simulation["Plates"]!["Fill"] = new JArray(barcode is null ? JValue.CreateNull() : new JValue(barcode));
        File.WriteAllText(SimulationPath, simulation.ToString());
    }

    private T Get<T>() => _host.App.Services.GetRequiredService<T>();
}
