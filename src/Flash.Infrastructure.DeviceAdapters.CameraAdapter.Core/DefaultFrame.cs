/*
 * Holds one captured image as a private copy of the raw bytes wrapped in a MemoryStream, along
 * with its size, pixel depth, rotation, capture times and exposure settings. Disposing the frame
 * disposes that stream.
 */
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;

namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.Core;

internal sealed class DefaultFrame : IFrame
{
    public DefaultFrame(byte[] rawImage, int width, int height, int bitPerPixel,
        RotationFlag rotationFlag, DateTime imageCapturingStartTime, DateTime imageCapturingEndTime,
        double shutterInMicroseconds, double gain, BlackLevels blackLevels, Sharpening sharpening)
    {
        // ToArray copies the caller's array, so later changes to rawImage do not reach the frame.
        // publiclyVisible lets readers call GetBuffer on the stream without a further copy.
        var rawDataBuffer = rawImage.ToArray();
        RawData = new MemoryStream(buffer: rawDataBuffer, 0, count: rawImage.Length, writable: true, publiclyVisible: true);
        Width = width;
        Height = height;
        BitPerPixel = bitPerPixel;
        RotationFlag = rotationFlag;
        ImageCapturingEndTimeUtc = imageCapturingEndTime;
        ImageCapturingStartTimeUtc = imageCapturingStartTime;
        ShutterInMicroseconds = shutterInMicroseconds;
        Gain = gain;
        BlackLevels = blackLevels;
        Sharpening = sharpening;
    }

    public DateTime ImageCapturingStartTimeUtc { get; set; }

    public DateTime ImageCapturingEndTimeUtc { get; set; }

    public double ShutterInMicroseconds { get; }

    public double Gain { get; }

    public BlackLevels BlackLevels { get; }

    public Sharpening Sharpening { get; }

    public int Width { get; }

    public int Height { get; }

    public int BitPerPixel { get; }

    public MemoryStream RawData { get; }

    public RotationFlag RotationFlag { get; }

    public static int GetMemoryRequirement(int width, int height, int bpp, int stride = 0)
    {
        // (bpp + 7) / 8 rounds bits up to whole bytes. For example, 12 bpp gives 2 bytes, so 640
        // by 480 with stride 0 needs 2 * 307200 = 614400 bytes.
        return ((stride + ((bpp + 7) / 8)) * ((width) * (height)));
    }

    public void Dispose()
    {
        RawData?.Dispose();
    }
}
