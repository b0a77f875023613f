using Talbetra.Flash.Driver.Diagnostics;

namespace Talbetra.Flash.Driver;

/// <summary>
/// Adds identity, version, diagnostics and fault clearing to IDevice's Initialize and Shutdown. The
/// hardware version is an int, while the firmware version is a System.Version.
/// </summary>
public interface IBasicDevice : IDevice
{
    /// <summary>
    ///     Clears fault flags.
    /// </summary>
    void ClearFaults();

    /// <summary>
    ///     Gets the diagnostic information of the device.
    ///     Check each device driver for more details of the diagnostic information
    ///     provided by each device.
    /// </summary>
    /// <returns>The diagnostic information of the device</returns>
    DiagnosticInfo GetDiagnosticInfo();

    /// <summary>
    ///     Gets the hardware version of the device.
    /// </summary>
    /// <returns>Hardware version of the device in integer format</returns>
    int GetHardwareVersion();

    /// <summary>
    ///     Gets the serial number of the device.
    /// </summary>
    /// <returns>Serial number of the device</returns>
    string GetSerialNumber();

    /// <summary>
    ///     Gets the firmware version of the device.
    /// </summary>
    /// <returns>Firmware version of the device</returns>
    System.Version GetVersion();
}
