using Flash.Common.ServiceResponse;

namespace Talbetra.Flash.Driver.ThermoController;

/// <summary>
///     The codes of the cycler's own failures.
/// </summary>
public static class ErrorCode
{
    /// <summary>
    ///     A calibration or adjustment process did not complete in its time (ThermocycleCalibrationSettings.Timeout).
    /// </summary>
    public const ServiceResponseCode CYCLER_CALIBRATION_TIMEOUT = ServiceResponseCode.HwTimeout;
}
