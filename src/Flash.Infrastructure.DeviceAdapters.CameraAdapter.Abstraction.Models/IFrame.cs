using System;
using System.IO;

namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;

/// <summary>
///     A captured image: <see cref="RawData" /> holds its pixels row by row.
/// </summary>
public interface IFrame : IDisposable
{
    int Width { get; }

    int Height { get; }

    int BitPerPixel { get; }

    MemoryStream RawData { get; }

    RotationFlag RotationFlag { get; }

    double Gain { get; }

    double ShutterInMicroseconds { get; }

    BlackLevels BlackLevels { get; }

    Sharpening Sharpening { get; }

    DateTime ImageCapturingStartTimeUtc { get; set; }

    DateTime ImageCapturingEndTimeUtc { get; set; }
}
