using System.IO;
using System.IO.Compression;
using Flash.Features.LowLevel.AutoFocus.Abstractions;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;

namespace Flash.Features.LowLevel.AutoFocus.Core.Computers
{
    /// <summary>
    /// Focus score of a frame: the size of the frame compressed (a sharp frame has more detail and compresses less).
    /// The native JPEG encoder of the instrument is not here: the frame is compressed with deflate in managed code.
    /// </summary>
    internal sealed class JpegImageSizeFocusScoring : IFocusScoring
    {
        public double GetFocusScore(IFrame frame)
        {
            using var compressed = new MemoryStream();
            using (var deflate = new DeflateStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
            {
                frame.RawData.Position = 0;
                frame.RawData.CopyTo(deflate);
            }

            return compressed.Length;
        }
    }
}
