/*
 * Buffers captured frames in memory and later writes them to disk in one batch. Callers add items
 * with AddRange. SaveToDiskAndCleanBuffer then saves each frame in parallel, embeds its metadata
 * as PNG text chunks and disposes every buffered frame. Dispose releases the frames without saving
 * them. Both paths end in CleanAndReleaseBuffer, which disposes the frames and empties the list,
 * so the manager owns any frame handed to it.
 */
using Cache.Abstractions;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;
using Flash.Utils.FileSystem;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ImagingCommand.ImageManager
{
    internal class ImagingCapturedImageManager : IDisposable
    {
        private readonly ICSWLogger _logger;
        private readonly IPngMetadataHelper _pngFileService;
        private readonly IFileSystemUtility _fileSystemUtility;
        /// <summary>
        /// Shared buffer that is read inside the parallel loop and cleared afterwards on the
        /// calling thread.
        /// </summary>
        private readonly List<ImagingCapturedImageData> _data;
        private readonly ICapturedFrameSaver _capturedFrameSaver;

        public ImagingCapturedImageManager(ICSWLogger logger, IPngMetadataHelper pngFileService, IFileSystemUtility fileSystemUtility, ICapturedFrameSaver capturedFrameSaver)
        {
            _logger = logger;
            _pngFileService = pngFileService;
            _fileSystemUtility = fileSystemUtility;
            _capturedFrameSaver = capturedFrameSaver;
            _data = new List<ImagingCapturedImageData>();
        }

        public int ImageCount => _data.Count;

        public void AddRange(IList<ImagingCapturedImageData> collection)
        {
            _logger.LogDebug($"Adding a new {collection.Count()} frames to memory.");
            _data.AddRange(collection);
        }

        public void Dispose()
        {
            _logger.LogDebug("Start disposing");
            CleanAndReleaseBuffer();
            _logger.LogDebug("Disposing done");
        }

        public void SaveToDiskAndCleanBuffer()
        {
            _logger.LogDebug("SaveToDisk, start saving");
            // Items are independent, so a failure while saving or tagging one image is logged, its
            // partly written file is deleted, and the other images continue.
            Parallel.ForEach(_data, (data) =>
            {
                if (_fileSystemUtility.DirectoryExists(data.WellPath) == false)
                {
                    _logger.LogDebug("SaveToDisk, create new directory, " + data.WellPath);
                    _fileSystemUtility.CreateDirectory(data.WellPath);
                }

                try
                {
                    _capturedFrameSaver.Save(data.Frame, data.ImagePath);
                    _pngFileService.InsertMetadata(data.ImagePath, data.Metadata);
                    // The metadata is read back only to log how many entries the file now holds.
                    IReadOnlyDictionary<string, string> addedMetadata = _pngFileService.ReadMetadata(data.ImagePath);
                    _logger.LogInfo($"Successfully saved image and added {addedMetadata.Count} metadata to {data.ImagePath}");
                }
                catch (Exception e)
                {
                    _logger.LogError($"Couldn't save image under '{data.ImagePath}'. Ignoring an error and continuing the process.", e);
                    _fileSystemUtility.DeleteFileIgnoreErrors(data.ImagePath);
                }
            });
            CleanAndReleaseBuffer();
            _logger.LogDebug("SaveToDisk, saving done");
        }

        /// <summary>
        /// Disposes every frame, then clears the list so ImageCount drops to 0; a second call finds
        /// an empty list and does nothing.
        /// </summary>
        private void CleanAndReleaseBuffer()
        {
            foreach (var channelData in _data)
            {
                _logger.LogDebug("Dispose, " + channelData.ImagePath);
                channelData.Frame.Dispose();
            }
            _data.Clear();
        }
    }
}
