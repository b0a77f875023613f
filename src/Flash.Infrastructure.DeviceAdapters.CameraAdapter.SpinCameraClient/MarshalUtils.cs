/*
 * Converts a struct to and from bytes in its marshalled, unmanaged layout, the same layout the
 * camera service uses on the wire.
 */
using System.Runtime.InteropServices;

namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.SpinCameraClient
{
    /// <summary>
    ///     Value types to and from their bytes as the camera service sends them (the marshalled layout).
    /// </summary>
    internal static class MarshalUtils
    {
        public static byte[] GetBytes<T>(T value) where T : struct
        {
            // Marshal.SizeOf gives the unmanaged size, which can differ from the managed size. The
            // array is pinned so the GC cannot move it while written through its address, and the
            // pin is released in finally even if marshalling throws.
            var buffer = new byte[Marshal.SizeOf<T>()];
            var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                // Passing false skips freeing old contents, as the new buffer holds nothing.
                Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }

            return buffer;
        }

        public static T FromBytes<T>(byte[] bytes) where T : struct
        {
            var buffer = new byte[Marshal.SizeOf<T>()];
            // Input longer than the struct makes CopyTo throw; shorter input leaves the remaining
            // bytes zero. Example: an 8-byte struct from 6 bytes has its last 2 bytes zero.
            bytes.CopyTo(buffer, 0);
            var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
