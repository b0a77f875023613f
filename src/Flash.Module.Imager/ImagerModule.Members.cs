/*
 * Gives the imager its camera limits, which are read from the camera on each access, its default
 * exposure, its shutdown transition and the device list it reports.
 */
using System.Collections.Generic;
using Flash.DataModel;
using Flash.Module.Common.States;
using Talbetra.Flash.Driver.Arm;

namespace Flash.Module.Imager
{
    public partial class ImagerModule
    {
        /// <summary>
        /// The exposure range (ms) and gain range the camera accepts.
        /// </summary>
        public double MinExposureDuration => Camera.GetMinCaptureExposure();

        public double MaxExposureDuration => Camera.GetMaxCaptureExposure();

        public double MinGain => Camera.GetMinCaptureGain();

        public double MaxGain => Camera.GetMaxCaptureGain();

        /// <summary>
        /// The exposure (ms) the imaging settings give when none is asked for.
        /// </summary>
        public double ExposureDuration => ImagingSetting.ExposureDuration;

        public void Shutdown()
        {
            // Any state but Stopped may start a shutdown, which is ShuttingDown while
            // ShutdownDependency runs and ends in Stopped.
            StateTransition.Prerequisite
                .Except(ModuleState.Stopped)
                .Begin(ModuleState.ShuttingDown)
                .End(ModuleState.Stopped)
                .Execute(ShutdownDependency);
        }

        protected override IEnumerable<DeviceBasicInfo> GetDeviceBasicInfo()
        {
            // Axis X of the filter arm drives the LED wheel and axis Y the camera wheel, as the
            // names reported here show.
            var ledWheel = OpticalFilterArm.Motors[ArmAxes.X];
            var cameraWheel = OpticalFilterArm.Motors[ArmAxes.Y];
            return new[]
            {
                DeviceBasicInfo.Create(ledWheel.Name, ledWheel.GetVersion, ledWheel.GetSerialNumber, ledWheel.GetHardwareVersion, _logger),
                DeviceBasicInfo.Create(cameraWheel.Name, cameraWheel.GetVersion, cameraWheel.GetSerialNumber, cameraWheel.GetHardwareVersion, _logger),
                DeviceBasicInfo.Create(LightSource.Name, LightSource.GetVersion, LightSource.GetSerialNumber, LightSource.GetHardwareVersion, _logger),
                DeviceBasicInfo.Create("Camera", GetCameraVersion, () => Camera.GetCameraInformation().DeviceSerialNumber, () => 0, _logger)
            };
        }
    }
}
