/*
 * Exercises simulated device drivers built straight from cached configuration, below the module
 * layer: a three-axis arm, a one-axis two-state drawer arm, a thermo controller and a barcode
 * scanner. Each test reads its settings from the shared host's cache service, builds the device
 * with the program's builder or factory, and initializes it. It then drives the device through a
 * short sequence and checks positions, limit-switch status, raised events or scan results. The
 * cache, the logger and the scanner factory come from the one FlashHost shared by the collection,
 * so every test sees the same configuration.
 */
using Flash.Common.Coordinate;
using Flash.Configuration;
using Flash.Driver;
using Flash.Driver.Sensor;
using Flash.Driver.ThermoController;
using Flash.Driver.TwoStateArm;
using Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Abstractions;
using Flash.Storages.Cache.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.Motor;
using Talbetra.Flash.Driver.Sensor;
using Talbetra.Flash.Driver.ThermoController;
using Talbetra.Flash.Driver.TwoStateActuator;

namespace Flash.Tests;

/// <summary>
/// The simulated devices, made by the program's own builders and factories from the shipped settings.
/// </summary>
[Collection(FlashHostCollection.Name)]
public class DriverTests
{
    private readonly FlashHost _host;

    public DriverTests(FlashHost host)
    {
        _host = host;
    }

    private ICacheService Cache => Get<ICacheService>();

    private ICSWLogger Logger => Get<ICSWLogger>();

    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own simulated
    /// dependencies provider.
    /// </summary>
    private ITeldedexDependenciesProvider Dependencies { get; } = new SimulatedTeldedexDependenciesProvider();

    [Fact]
    public void HandArmHomesMovesToATargetAndRefusesOnePastItsTravelLimit()
    {
        var settings = Cache.GetConfigCacheItem<HandModuleSettings>(ConfigCacheKey.HandModuleSettings);
        var arm = new Axis3DArm(settings.ArmSetting, Logger);
        // The builder fits the arm with the axes described by the axis settings, and Initialize
        // comes after it.
        new ArmBuilder(Dependencies, Cache, Logger).Build(arm, settings.ArmSetting.AxisSetting);
        arm.Initialize();

        arm.Home();
        // After Home the arm must report the origin on all three axes.
        Assert.Equal(new Coordinates(0, 0, 0), arm.Position);

        // The axis array lists Z, then Y, then X for the move, and the arm must end exactly at the
        // requested coordinates.
        arm.MoveAbsolute(new Coordinates(100, 50, 20), new[] { Axis.Z, Axis.Y, Axis.X }, double.NaN, double.NaN, true);
        Assert.Equal(new Coordinates(100, 50, 20), arm.Position);

        // Only the upper limits are needed. A move to one unit past X's upper limit must throw
        // with UpperLimit and leave X at 100, where the previous move put it.
        arm.GetTravelLimits(out _, out var upper);
        var error = Assert.Throws<ArmException>(() => arm.MoveAbsolute(ArmAxes.X, upper[Axis.X] + 1, double.NaN, double.NaN, true));
        Assert.Equal(MotorErrorCode.UpperLimit, error.ErrCode);
        Assert.Equal(100, arm.Position[Axis.X]);
    }

    [Fact]
    public void DrawerActuatorActivatesDeactivatesAndPassesOnAPush()
    {
        var settings = Cache.GetConfigCacheItem<DrawerModuleSettings>(ConfigCacheKey.DrawerModuleSettings1);
        var drawer = new Axis1DTwoStateArm(settings.ArmSetting, Logger);
        new ArmBuilder(Dependencies, Cache, Logger).Build(drawer, settings.ArmSetting.AxisSetting);
        drawer.Initialize();
        drawer.Home();
        Assert.True(drawer.IsHomed());

        drawer.Activate();
        // Activate must leave the actuator fully activated with the drawer motor on its upper
        // limit switch, and Deactivate must leave it on the lower one.
        Assert.True(drawer.Actuator.BaseActuator.IsFullyActivated);
        Assert.Equal("UPPER_LIMIT_SWITCH_ACTIVATED", DrawerMotorStatus(drawer));

        drawer.Deactivate();
        Assert.False(drawer.Actuator.BaseActuator.IsFullyActivated);
        Assert.Equal("LOWER_LIMIT_SWITCH_ACTIVATED", DrawerMotorStatus(drawer));

        // A nullable flag tells "never raised" (null) apart from a raised false, because
        // Assert.False fails on null.
        bool? requestToEject = null;
        drawer.ChangeStateRequested += value => requestToEject = value;
        ((TwoStateActuatorSimulator)drawer.Actuator.BaseActuator).Push();
        // The simulated push must raise ChangeStateRequested during the Push call, with false,
        // while the drawer is deactivated.
        Assert.False(requestToEject);
    }

    [Fact]
    public async Task ThermoControllerSimulatorReachesTheSetTemperatureAndFinishesAMaintenanceProcess()
    {
        var settings = Cache.GetConfigCacheItem<TCModuleSettings>(ConfigCacheKey.TCModuleSettings1);
        var cycler = new ThermoControllerFactory(Dependencies, Logger).Create(settings.CyclerSetting);
        // TaskCompletionSources turn the two events into awaitable tasks, and TrySetResult lets
        // repeated events pass without throwing.
        var reached = new TaskCompletionSource<TCFinalTemperaturesDto>();
        var completed = new TaskCompletionSource<CyclerMaintenanceCompletedEventArgs>();
        cycler.TemperatureReached += (_, e) => reached.TrySetResult(e);
        cycler.CyclerMaintenanceCompleted += (_, e) => completed.TrySetResult(e);
        // Handlers are attached before Initialize so no event raised from then on is missed.
        cycler.Initialize();
        try
        {
            cycler.Enable();
            cycler.SetTargetTemperature(40, cycler.MaxRampSpeed);
            // WaitAsync limits the wait to five seconds and throws TimeoutException if the
            // simulator never reports reaching 40.
            var temperatures = await reached.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(new[] { 40f }, temperatures.Temperatures);
            Assert.Equal(40f, cycler.GetTemperature());

            cycler.StartMaintenanceProcess(CyclerMaintenanceType.Calibration);
            var maintenance = await completed.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(CyclerMaintenanceType.Calibration, maintenance.Type);
        }
        finally
        {
            // Shutdown runs in finally, so the simulator is stopped even when an assertion or
            // timeout fails.
            cycler.Shutdown();
        }
    }

    [Fact]
    public void ScannerReadsTheBarcodeTheSimulationFilePutsInASlotAndNoneForAnEmptySlot()
    {
        var drawer = Cache.GetConfigCacheItem<DrawerModuleSettings>(ConfigCacheKey.DrawerModuleSettings1);
        var scannerSettings = Cache.GetConfigCacheItem<BarcodeScannerModuleSettings>(ConfigCacheKey.BarcodeScanner);
        // The scanner comes from the host's factory, and the Scan helper casts it to the simulator
        // interface.
        var scanner = Get<IBarcodeScannerFactory>().Create(scannerSettings.ScannerSetting);
        var sensors = new SensorFactory(Dependencies, Logger);
        string scanned = null;
        scanner.BarcodeScanned += (_, barcode) => scanned = barcode;

        // as the scan barcode command does: the slot, and whether its plate sensor sees a plate
        string Scan(int slot)
        {
            // A fresh plate sensor is built from the slot's settings on each scan, so what it
            // detects follows the current simulation file.
            var plateSensor = new DetectionSensor(sensors.Create(drawer.SlotSettings[slot].PlateSensor), Logger);
            ((ISimulatorBarcodeScanner)scanner).SetSlotToScan(slot);
            ((ISimulatorBarcodeScanner)scanner).SetShouldScanBarcode(plateSensor.IsDetected());
            // The handler's value is cleared first, so afterwards it holds only what this scan
            // raised.
            scanned = null;
            scanner.StartScan();
            scanner.StopScan();
            // The first scan result is returned, or null when the scan produced none.
            return scanner.GetScanResult(8).FirstOrDefault();
        }

        // the shipped file places no plate: put one in slot 0 for this test
        string simulationPath = Path.Combine(AppContext.BaseDirectory, "Config", "Simulation.json");
        // The shipped text is kept so finally can write it back unchanged.
        string shipped = File.ReadAllText(simulationPath);
        var simulation = Newtonsoft.Json.Linq.JObject.Parse(shipped);
        // Only slot 0 of Drawer1 gets a barcode, and slot 1 stays empty as shipped, so its sensor
        // sees no plate and the scan must give null.
        simulation["Plates"]!["Drawer1"]![0] = "SIM-PLATE-0001";
        File.WriteAllText(simulationPath, simulation.ToString());
        try
        {
            Assert.Equal("SIM-PLATE-0001", Scan(0));
            Assert.Equal("SIM-PLATE-0001", scanned);
            Assert.Null(Scan(1));
            Assert.Null(scanned);
        }
        finally
        {
            File.WriteAllText(simulationPath, shipped);
        }
    }

    /// <summary>
    /// Single throws unless exactly one motor diagnostic carries the identifier DrawerUnit1.
    /// </summary>
    private static string DrawerMotorStatus(Axis1DTwoStateArm drawer) =>
        drawer.GetDiagnosticInfo().MotorDiagnostics.Single(m => m.Identifier == "DrawerUnit1").MotorStatus;

    /// <summary>
    /// Resolves from the host's root provider, and GetRequiredService throws if the type is not
    /// registered.
    /// </summary>
    private T Get<T>() => _host.App.Services.GetRequiredService<T>();
}
