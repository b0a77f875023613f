using System;

namespace Talbetra.Flash.Driver.ThermoController;

/// <summary>
/// Thermal cycler controller. Ramp rates must lie between MinRampSpeed and MaxRampSpeed, and set
/// points between MinTemperature and MaxTemperature. The ramping timeout is the estimated ramp time
/// scaled by RampingTimeoutPercentage; a 30 s ramp at 150 gives 45 s. SetTargetGradientTemperature
/// takes 16 values.
/// </summary>
public interface IThermoController : IBasicDevice
{
    event EventHandler DeviceStarted;
    event EventHandler RampingStarted;
    event EventHandler<CyclerMaintenanceCompletedEventArgs> CyclerMaintenanceCompleted;
    /// <summary>
    /// Carries the final temperatures as a TCFinalTemperaturesDto.
    /// </summary>
    event EventHandler<TCFinalTemperaturesDto> TemperatureReached;
    /// <summary>
    /// Both this event and DeviceGenericErrorOccurred carry a TCErrorCode, so handlers tell cycler
    /// faults from generic device faults by which event fired.
    /// </summary>
    event EventHandler<TCErrorCode> CyclerErrorOccurred;
    event EventHandler<TCErrorCode> DeviceGenericErrorOccurred;
    /// <summary>
    /// Periodic temperature data for logging.
    /// </summary>
    event EventHandler<TemperatureLoggingData> TemperatureLogUpdate;

    /// <summary>
    ///     Gets the maximum cycler ramp speed (deg C/sec). The default value is 50.
    /// </summary>
    float MaxRampSpeed { get; }

    /// <summary>
    ///     Gets the maximum cycler temperature (deg C) The default value is 110.
    /// </summary>
    float MaxTemperature { get; }

    /// <summary>
    ///     Gets the minimum cycler ambient temperature (deg C). The default value is 5.
    /// </summary>
    float MinAmbientTemperature { get; }

    /// <summary>
    ///     Gets the minimum cycler ramp speed (deg C/second). The default value 0.5.
    /// </summary>
    float MinRampSpeed { get; }

    /// <summary>
    ///     Gets the minimum cycler temperature (deg C). The default value is -5.
    /// </summary>
    float MinTemperature { get; }

    /// <summary>
    ///     In milliseconds
    /// </summary>
    int EnableTimeout { get; }

    /// <summary>
    ///     Time-out calculation in percentage based on estimated ramping time
    ///     Example : 110. Est ramping 1 minutes and percentage : 110%. So
    ///     time-out is 1 minutes * 110% = 1min 6 secs  
    /// </summary>
    int RampingTimeoutPercentage { get; }

    /// <summary>
    ///     Unique device identifier for App UI and Manager identification usage
    /// </summary>
    string TCDeviceID { get; }

    /// <summary>
    ///     Total time the Cycler at active duty in minutes.
    /// </summary>
    /// <returns>The current accumulated duty time in minutes</returns>
    uint CyclerDutyMinutes { get; }

    /// <summary>
    ///     Abort cycler maintenance process
    /// </summary>
    void AbortMaintenanceProcess(CyclerMaintenanceType type);

    /// <summary>
    ///     Sets the cycler operating mode to disabled.
    /// </summary>
    void Disable();

    /// <summary>
    ///     Sets the cycler operating mode to enabled.
    /// </summary>
    void Enable();

    /// <summary>
    ///     Enable calibration cartridge mode. In this mode cartridge temperature measured as different PCR sensor.
    /// </summary>
    void EnableCalibrationCartridge();

    /// <summary>
    ///     Disable Calibration cartridge mode.
    /// </summary>
    void DisableCalibrationCartridge();

    /// <summary>
    ///     Gets the Cartridge Serial Number.
    /// </summary>
    /// <returns>The serial number</returns>
    string GetCartridgeSerialNumber();

    /// <summary>
    ///     Gets the temperature of the cycler cartridge (deg C).
    /// </summary>
    void GetCyclerCartridgeTemperatures();

    /// <summary>
    ///     Get the value of cycler maintenance status
    /// </summary>
    /// <returns>The specific value of maintenance status bit flag</returns>
    byte GetCyclerMaintenanceStatus();

    /// <summary>
    ///     Gets the temperatures of each individual cycler zone (4 zones).</summary>
    void GetCyclerTemperatures();

    /// <summary>
    ///     Gets the cycler operating status and active error.</summary>
    void GetStatus();

    /// <summary>
    ///     Gets the temperature of the cycler (deg C).
    ///     This is different from GetTemperature from ITempController as it will NOT breakdown the temp of individual zones.
    /// </summary>
    /// <returns>temperature</returns>
    float GetTemperature();

    /// <summary>
    ///     Restart the device to clear up error on io driver
    /// </summary>
    void Restart();

    /// <summary>
    ///     Sets the cycler temperature set point and setup the ramping.
    /// </summary>
    /// <param name="temperaturetarget">temperature in deg C units</param>
    /// <param name="rampRate">temp ramp rate from 0.5 to 50 deg C /sec</param>
    void SetTargetTemperature(float temperaturetarget, float rampRate);

    /// <summary>
    ///     Sets the cycler temperature gradient set point and setup the ramping.
    /// </summary>
    /// <param name="targetGradient">temperature in deg C units [16]</param>
    /// <param name="rampRate">temp ramp rate from 0.5 to 50 deg C/sec</param>
    void SetTargetGradientTemperature(float[] targetGradient, float rampRate);

    /// <summary>
    ///     Start specific cycler maintenance process
    /// </summary>
    /// <param name="type">Specific cycler maintenance process</param>
    void StartMaintenanceProcess(CyclerMaintenanceType type);
}
