/*
 * Reads and writes PNG tEXt metadata chunks. InsertMetadata loads the whole file, has
 * ApplyTextChunks parse it into chunks and add one text chunk per entry ahead of the image data,
 * then overwrites the file. It retries this whole cycle when it fails. ReadMetadata parses the
 * text chunks back into a dictionary.
 */
using Talbetra.Flash.Common.Logger;
using Koyashiro.PngChunkUtil;
using System.Text;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ImagingCommand.ImageManager;

public class PngMetadataHelper : IPngMetadataHelper
{
    private const string NULL_SEPARATOR = "\0";
    private const string TEXT_TYPE = "tEXt";
    private const string IDAT_TYPE = "IDAT";
    private readonly ICSWLogger _logger;

    public PngMetadataHelper(ICSWLogger logger)
    {
        _logger = logger;
    }

    public void InsertMetadata(string path, IReadOnlyDictionary<string, string> metadata)
    {
        // Makes three attempts with a 10 ms pause between them; the third failure is logged and
        // rethrown to the caller.
        for (int i = 0; i < 3; i++)
        {
            try
            {
                var fileBytes = File.ReadAllBytes(path);
                ApplyTextChunks(ref fileBytes, metadata);
                // FileMode.Create truncates the existing file, so the rewritten bytes replace its
                // contents completely.
                using var fileStream = new FileStream(path, FileMode.Create);
                fileStream.Write(fileBytes);
                return;
            }
            catch (Exception e)
            {
                if (i < 2)
                {
                    _logger.LogWarn($"Unable to add metadata to {path}, try one more time. Error: {e}.");
                    Thread.Sleep(10);
                    continue;
                }

                _logger.LogError($"Unable to add metadata to {path}, no more retry.", e);
                throw;
            }
        }
    }

    public IReadOnlyDictionary<string, string> ReadMetadata(string path)
    {
        IDictionary<string, string> metadataDictionary = new Dictionary<string, string>();
        var fileBytes = File.ReadAllBytes(path);
        var chunks = PngReader.ReadBytes(fileBytes).ToList();
        var textChunks = chunks.Where(ch => ch.ChunkType == TEXT_TYPE).ToList();
        foreach (Chunk textChunk in textChunks)
        {
            var chunkData = Encoding.Latin1.GetString(textChunk.ChunkDataBytes.ToArray());
            var keyValue = chunkData.Split(NULL_SEPARATOR);
            // Entries that do not split into exactly one key and one value are skipped, and a
            // repeated key would make Add throw.
            if (keyValue.Length == 2)
            {
                metadataDictionary.Add(keyValue[0], keyValue[1]);
                _logger.LogDebug($"[KEY]: {keyValue[0]} [VALUE]: {keyValue[1]}");
            }
        }

        return new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(metadataDictionary);
    }

    private void ApplyTextChunks(ref byte[] fileBytes, IReadOnlyDictionary<string, string> metadata)
    {
        var chunks = PngReader.ReadBytes(fileBytes).ToList();
        byte[] TEXT_TYPE_BYTES = Encoding.ASCII.GetBytes(TEXT_TYPE);

        foreach (var (key, value) in metadata)
        {
            // The index is looked up on every pass, so each new chunk goes just before the first
            // IDAT and behind the earlier ones, and the entries keep their enumeration order. With
            // no IDAT the index is -1 and Insert throws, which the retry loop catches.
            int insertIndex = chunks.FindIndex(c => c.ChunkType == IDAT_TYPE);

            var parameters = Encoding.Latin1.GetBytes(key + NULL_SEPARATOR + value);

            Chunk chunk = default;
            // A pair that the library rejects is skipped without any log entry.
            if (Chunk.TryCreate(TEXT_TYPE_BYTES, parameters, ref chunk))
            {
                chunks.Insert(insertIndex, chunk);
            }
        }
        fileBytes = PngWriter.WriteBytes(chunks.ToArray());
    }
}
