namespace Talbetra.Flash.Driver;

/// <summary>
///     IDevice is the lost common interface for a Flash driver
/// </summary>
public interface IDevice
{
    /// <summary>
    ///     Initialize the device
    /// </summary>
    /// <exception cref="FlashDeviceException">Exception occured during the initialization of the device</exception>
    /// <exception cref="FlashDevicePropertyException">Exception occured getting device information.</exception>
    void Initialize();

    /// <summary>
    ///     Shutdown the device.
    /// </summary>
    /// <remarks>
    ///     Great care should be taken when shutting down a device. There might be instrument
    ///     functions outside the scope of the driver which still expect the driver to be present.
    ///     One example would be the event notification on completition of a required motion step.
    /// </remarks>
    void Shutdown();
}
