namespace Talbetra.Flash.Driver;

/// <summary>
/// Lets callers tell simulated drivers from hardware drivers without checking concrete types.
/// </summary>
public interface ISimulatedDevice
{
    /// <summary>
    ///     Returns true/false if the device is actually a simulated device or an actual device.
    /// </summary>
    public bool IsSimulatedDevice { get; }
}
