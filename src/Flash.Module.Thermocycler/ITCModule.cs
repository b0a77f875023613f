/*
 * Declares the thermocycler module contract by combining statistics, clamping, homing, sequence,
 * plate and self-test capabilities. It also exposes the clamper arm, plate presence sensor, thermo
 * controller and over/undershoot function. Events report ramping start, controller restarts,
 * completed maintenance, reached temperatures, errors and temperature log updates. The methods
 * cover clamping variants, temperature and gradient setting, thermo control, maintenance and
 * lifecycle.
 */
using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.Sensor;
using Talbetra.Flash.Driver.ThermoController;
using Flash.DataModel.Modules;
using Flash.Common.ServiceResponse;
using Flash.Module.Common;
using Flash.Module.ThermoCycler;
using Flash.Module.Thermocycler.FunctionalFeatures;

namespace Flash.Module.Thermocycler;

public interface ITCModule :
    IModuleWithStatistics<TCModuleState>,
    IModuleWithClamper,
    IModuleWithHome,
    IModuleWithSequence,
    ITCModuleWithPlate,
    ISelfTestModule
{
    public event EventHandler RampingStarted;
    public event EventHandler ThermoControllerReStarted;

    public event EventHandler<CyclerMaintenanceCompletedEventArgs> CyclerMaintenanceCompleted;
    event EventHandler<TCFinalTemperaturesDto> TemperatureReached;
    event EventHandler<ServiceResponseCode> ErrorOccurred;
    event EventHandler<TemperatureLoggingData> UpdateTemperatureLogs;
    Axis1DArm ClamperArm { get; }
    DetectionSensor PlatePresenceSensor { get; }
    /// <summary>
    /// Limits of temperature and ramp speed exposed next to the controller they describe.
    /// </summary>
    float MaxRampingSpeed { get; }
    float MaxTemp { get; }
    float MinAmbientTemp { get; }
    float MinRampingSpeed { get; }
    float MinTemp { get; }
    IOverUndershootFunction OverUndershootFunction { get; }
    IThermoController ThermoController { get; }
    ServiceResponseCode GenericErrorCode { get; }

    /// <summary>
    ///     Unclamp iteration number
    ///     Use it to indicate to the module the number of unclamp
    ///     This number will be used change the module behaviour to solve sticky plate problems
    /// </summary>
    int UnclampIteration { get; }

    /// <summary>
    /// Writer for UnclampIteration, paired with ResetUnclampIteration.
    /// </summary>
    void SetUnclampIteration(int unclampIteration);

    void ResetUnclampIteration();

    void AbortCyclerMaintenance(CyclerMaintenanceType type);

    void ClampCartridge();

    void ShortUnClamp();

    void CoolingDown();

    void DisableThermoControl();

    void EnableCalibrationCartridge();

    void DisableCalibrationCartridge();

    void EnableThermoControl();

    void GetThermoCyclerCartridgeTemperatures();

    void GetThermoCyclerTemperatures();

    /// <summary>
    /// Get the maintenance status of the cycler
    /// </summary>
    int GetThermoMaintenanceStatus();

    string GetCartridgeSerialNumber();

    /// <summary>
    /// The timeout is optional and defaults to null.
    /// </summary>
    void GetThermoStatus(TimeSpan? timeout = null);

    float GetThermoTemperature();

    void Initialize();

    void MoveToAvoidPlateCollision();

    void Restart();

    void RunWithTimeout(Action action, TimeSpan timeout);

    void SetTemperature(float temperature, float rampSpeed);

    void SetGradientTemperature(float[] gradient, float rampSpeed);

    void ShutDown();

    void StartCyclerMaintenance(CyclerMaintenanceType type);
    void IncrementStickyPlateSituationsCount();
    void HalfClamp();
}
