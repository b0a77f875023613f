// Stand-in for the Spinnaker camera driver, which runs the camera through the SpinCamera service
// ("SpinCamera.App", reached over TCP by SpinCameraLib). Neither the Spinnaker SDK, a camera nor the service is
// here: using it reports the camera as absent. Compiled into Flash.csproj because it implements the program's
// ICamera.
using System;
using System.Collections.Generic;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Settings;
using Talbetra.Flash.Common.Logger;

namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.Core.SpinCamera
{
    internal class SpinCamera : ICamera
    {
        public SpinCamera(CameraSettings setting, ICSWLogger logger)
        {
        }

        public void InvokeInterop(List<Func<int>> requests) => throw Absent();
        public void Initialize() => throw Absent();
        public void Shutdown()
        {
        }
        public void GetVersion(out string version) => throw Absent();
        public IFrame CaptureImage() => throw Absent();
        public CameraInfo GetCameraInformation() => throw Absent();
        public ImageBinning GetCaptureBinning() => throw Absent();
        public void SetCaptureBinning(uint level, BinningMode mode) => throw Absent();
        public void SetCaptureExposure(double exposureMiliSecond) => throw Absent();
        public void SetCaptureGain(double gain) => throw Absent();
        public void SetRotationFlag(RotationFlag rotationFlag) => throw Absent();
        public double GetMinCaptureExposure() => throw Absent();
        public double GetMaxCaptureExposure() => throw Absent();
        public double GetMinCaptureGain() => throw Absent();
        public double GetMaxCaptureGain() => throw Absent();
        public void StartLiveStreaming(CaptureComplete freeRunCaptureComplete) => throw Absent();
        public void StopLiveStreaming()
        {
        }

        private static Exception Absent() =>
            new InvalidOperationException("Spinnaker camera: the SpinCamera service and the camera are not present");
    }
}
