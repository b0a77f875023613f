namespace Talbetra.Flash.Driver;

/// <summary>
/// GetSetting returns the settings that Reconfigure replaces; Reconfigure re-initializes the device
/// with the new settings.
/// </summary>
public interface IReconfigurableDevice<TSetting>
{
    /// <summary>
    ///     Get device settings.
    /// </summary>
    TSetting GetSetting();

    /// <summary>
    ///     Re-initialize device with the given settings.
    /// </summary>
    void Reconfigure(TSetting setting);
}
