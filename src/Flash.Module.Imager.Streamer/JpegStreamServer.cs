using System;
using Flash.Common.Services.SystemInfo.Abstractions;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;
using Talbetra.Flash.Common.Logger;

namespace Flash.Module.Imager.Streamer
{
    /// <summary>
    /// Streams the camera's live frames as JPEG images on a TCP port. The build has no JPEG encoder yet (a package
    /// is needed), so starting a stream is refused.
    /// </summary>
    public sealed class JpegStreamServer : IDisposable
    {
        private readonly ICamera _camera;
        private readonly ICSWLogger _logger;

        public JpegStreamServer(ICamera camera, ICSWLogger logger, ISystemInformationProvider systemInformationProvider,
            Action<IFrame, string> saveFrameCallback)
        {
            _camera = camera;
            _logger = logger;
        }

        public void Start(int port)
        {
            _logger.LogWarn($"Live streaming on port {port} asked: no JPEG encoder in this build.");
            throw new NotSupportedException("Live streaming needs a JPEG encoder, which this build does not have.");
        }

        public void Stop()
        {
            _camera.StopLiveStreaming();
        }

        public void Dispose()
        {
        }
    }
}
