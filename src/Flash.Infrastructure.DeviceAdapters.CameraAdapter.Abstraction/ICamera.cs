/*
 * The imager camera's contract: lifecycle, single captures, binning, exposure, gain and rotation
 * set before capturing, with queries for their allowed ranges, and a live stream that delivers
 * frames through the CaptureComplete callback.
 */
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;

namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction;

/// <summary>
///     Receives each frame of the live stream.
/// </summary>
public delegate void CaptureComplete(IFrame frame);

/// <summary>
///     The imager's camera. Exposure is in milliseconds.
/// </summary>
public interface ICamera
{
    void Initialize();

    void Shutdown();

    void GetVersion(out string version);

    IFrame CaptureImage();

    CameraInfo GetCameraInformation();

    ImageBinning GetCaptureBinning();

    void SetCaptureBinning(uint level, BinningMode mode);

    /// <summary>
    /// Milliseconds; GetMinCaptureExposure and GetMaxCaptureExposure give the range.
    /// </summary>
    void SetCaptureExposure(double exposureMiliSecond);

    void SetCaptureGain(double gain);

    void SetRotationFlag(RotationFlag rotationFlag);

    double GetMinCaptureExposure();

    double GetMaxCaptureExposure();

    double GetMinCaptureGain();

    double GetMaxCaptureGain();

    /// <summary>
    /// Each streamed frame goes to the given callback until StopLiveStreaming is called.
    /// </summary>
    void StartLiveStreaming(CaptureComplete freeRunCaptureComplete);

    void StopLiveStreaming();
}
