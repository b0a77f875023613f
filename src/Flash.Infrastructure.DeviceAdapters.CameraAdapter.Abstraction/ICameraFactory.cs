using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Settings;

namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction;

public interface ICameraFactory
{
    /// <summary>
    ///     The camera the setting's type names.
    /// </summary>
    ICamera Create(CameraSettings setting);
}
