/*
 * Chooses the camera implementation from the configured type: a simulator built from the settings
 * alone, or a SpinCamera that also receives the shared logger. Any other CameraTypes value makes
 * Create throw ArgumentOutOfRangeException, so each new camera type needs its own case here.
 */
using Talbetra.Flash.Common.Logger;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Core.Simulator;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Core.SpinCamera;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Settings;

namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.Core;
internal class CameraFactory : ICameraFactory
{
    private readonly ICSWLogger _logger;

    public CameraFactory(ICSWLogger logger)
    {
        _logger = logger;
    }

    public ICamera Create(CameraSettings setting)
    {        
        switch (setting.Type)
        {           
            case CameraTypes.Simulator:
                return new CameraSimulator(setting);
            case CameraTypes.SpinCamera:
                return new SpinCamera.SpinCamera(setting, _logger);
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
}
