// Stand-in for the native image processor library (and its wrapper Flash.ExternLibs.ImageProcessorWrapper),
// which is not available here. SaveImage writes the 8-bit grayscale frame as a PNG file in managed code
// (zlib from System.IO.Compression), rotated as asked.
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace Flash.ExternLibs.ImageProcessorWrapper
{
    public static class ImageProcessorApi
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static readonly uint[] CrcTable = CreateCrcTable();

        /// <summary>
        ///     Saves the 8-bit pixels at <paramref name="image" /> (row by row) as a PNG file, rotated by
        ///     <paramref name="rotation" />: 0 none, 1 by 90 degrees clockwise, 2 by 180, 3 by 90 counterclockwise.
        /// </summary>
        public static bool SaveImage(IntPtr image, string path, int width, int height, int rotation)
        {
            var pixels = new byte[width * height];
            Marshal.Copy(image, pixels, 0, pixels.Length);
            bool quarterTurn = rotation == 1 || rotation == 3;
            int outWidth = quarterTurn ? height : width;
            int outHeight = quarterTurn ? width : height;

            var raw = new byte[outHeight * (outWidth + 1)];
            for (int y = 0; y < outHeight; y++)
            {
                for (int x = 0; x < outWidth; x++)
                {
                    (int sx, int sy) = rotation switch
                    {
                        1 => (y, height - 1 - x),
                        2 => (width - 1 - x, height - 1 - y),
                        3 => (width - 1 - y, x),
                        _ => (x, y)
                    };
                    raw[y * (outWidth + 1) + 1 + x] = pixels[sy * width + sx];
                }
            }

            using var file = File.Create(path);
            file.Write(Signature);
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)outWidth);
            WriteBigEndian(header, 4, (uint)outHeight);
            header[8] = 8; // bit depth; colour type 0 (grayscale), deflate, no interlace
            WriteChunk(file, "IHDR", header);
            using (var compressed = new MemoryStream())
            {
                using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, true))
                    zlib.Write(raw);
                WriteChunk(file, "IDAT", compressed.ToArray());
            }

            WriteChunk(file, "IEND", Array.Empty<byte>());
            return true;
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var length = new byte[4];
            WriteBigEndian(length, 0, (uint)data.Length);
            stream.Write(length);
            var typeAndData = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type).CopyTo(typeAndData, 0);
            data.CopyTo(typeAndData, 4);
            stream.Write(typeAndData);
            var crc = new byte[4];
            WriteBigEndian(crc, 0, Crc32(typeAndData));
            stream.Write(crc);
        }

        private static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
                crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFF;
        }

        private static uint[] CreateCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }

            return table;
        }
    }
}
