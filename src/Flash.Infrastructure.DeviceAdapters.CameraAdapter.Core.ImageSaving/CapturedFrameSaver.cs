/*
 * Writes a frame's raw pixel buffer to an image file through the native image processor wrapper,
 * and runs only on Linux. The constructor throws on any other OS. Save pins the buffer so its
 * address stays fixed while native code reads it, tries the save up to three times, and unpins the
 * buffer in finally on every path.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;
using Flash.ExternLibs.ImageProcessorWrapper;

namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.Core.ImageSaving;

[ExcludeFromCodeCoverage(Justification = "Specific procedure using an external Image Processor API for image saving.")]
internal sealed class CapturedFrameSaver : ICapturedFrameSaver
{
    public CapturedFrameSaver()
    {
        var isInstrument = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        if (!isInstrument)
        {
            throw new NotSupportedException("This frame saver is for instrument only!");
        }
    }
    public void Save(IFrame frame, string path)
    {
        // Pinning stops the garbage collector from moving the array while the native call holds
        // its address; the handle must be freed, which the finally below does.
        var handle = GCHandle.Alloc(frame.RawData.GetBuffer(), GCHandleType.Pinned);
        try
        {
            var address = handle.AddrOfPinnedObject();
            const int MAX_RETRY_COUNT = 3;
            for (int i = 0; i < MAX_RETRY_COUNT; i++)
            {
                try
                {
                    var rotationParam = (int)frame.RotationFlag;
                    var result = ImageProcessorApi.SaveImage(address, path, frame.Width, frame.Height, rotationParam);
                    // A false result does not throw, so the loop moves to the next attempt at
                    // once, with no delay.
                    if (result) return;
                }
                catch
                {
                    // Exceptions are swallowed on every attempt, the last one included; the 10 ms
                    // pause only happens between attempts, so a third failure falls through to the
                    // throw below.
                    var shouldThrow = i == MAX_RETRY_COUNT - 1;
                    if (!shouldThrow)
                        Thread.Sleep(10);
                }
            }
        }
        finally
        {
            handle.Free();
        }

        // Reached only when all three attempts returned false or threw.
        throw new InvalidOperationException($"Unable to save image under path: '{path}'.");

    }
}
