// Stand-in for the Koyashiro.PngChunkUtil package: the members PngMetadataHelper calls (read the chunks of a
// PNG file, make a chunk, write the chunks back as a PNG file), with each chunk's CRC computed as PNG specifies.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Koyashiro.PngChunkUtil
{
    public struct Chunk
    {
        private Chunk(string chunkType, byte[] data)
        {
            ChunkType = chunkType;
            ChunkDataBytes = data;
        }

        public string ChunkType { get; }

        public ReadOnlyMemory<byte> ChunkDataBytes { get; }

        /// <summary>
        /// Makes a chunk of a 4-letter type; false for another type length.
        /// </summary>
        public static bool TryCreate(byte[] chunkType, byte[] chunkData, ref Chunk chunk)
        {
            if (chunkType == null || chunkType.Length != 4 || chunkData == null)
            {
                return false;
            }

            chunk = new Chunk(Encoding.ASCII.GetString(chunkType), chunkData);
            return true;
        }

        internal static Chunk Create(string chunkType, byte[] chunkData) => new(chunkType, chunkData);
    }

    public static class PngReader
    {
        internal static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        public static IEnumerable<Chunk> ReadBytes(byte[] bytes)
        {
            if (bytes.Length < Signature.Length || !bytes.AsSpan(0, Signature.Length).SequenceEqual(Signature))
            {
                throw new InvalidDataException("Not a PNG file.");
            }

            var chunks = new List<Chunk>();
            int offset = Signature.Length;
            while (offset + 12 <= bytes.Length)
            {
                int length = (int)BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset));
                string type = Encoding.ASCII.GetString(bytes, offset + 4, 4);
                if (offset + 12 + length > bytes.Length)
                {
                    throw new InvalidDataException($"PNG chunk {type} is cut off.");
                }

                uint crc = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset + 8 + length));
                if (crc != Crc32.Compute(bytes.AsSpan(offset + 4, 4 + length)))
                {
                    throw new InvalidDataException($"PNG chunk {type} has a wrong CRC.");
                }

                chunks.Add(Chunk.Create(type, bytes.AsSpan(offset + 8, length).ToArray()));
                offset += 12 + length;
            }

            return chunks;
        }
    }

    public static class PngWriter
    {
        public static byte[] WriteBytes(Chunk[] chunks)
        {
            using var stream = new MemoryStream();
            stream.Write(PngReader.Signature);
            Span<byte> word = stackalloc byte[4];
            foreach (var chunk in chunks)
            {
                byte[] typeAndData = new byte[4 + chunk.ChunkDataBytes.Length];
                Encoding.ASCII.GetBytes(chunk.ChunkType, 0, 4, typeAndData, 0);
                chunk.ChunkDataBytes.Span.CopyTo(typeAndData.AsSpan(4));

                BinaryPrimitives.WriteUInt32BigEndian(word, (uint)chunk.ChunkDataBytes.Length);
                stream.Write(word);
                stream.Write(typeAndData);
                BinaryPrimitives.WriteUInt32BigEndian(word, Crc32.Compute(typeAndData));
                stream.Write(word);
            }

            return stream.ToArray();
        }
    }

    internal static class Crc32
    {
        private static readonly uint[] Table = CreateTable();

        public static uint Compute(ReadOnlySpan<byte> bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }

            return crc ^ 0xFFFFFFFF;
        }

        private static uint[] CreateTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }

                table[n] = c;
            }

            return table;
        }
    }
}
