/*
 * Writes and reads string key–value metadata in the PNG file at a given path.
 */
using System.Collections.Generic;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ImagingCommand.ImageManager
{
    public interface IPngMetadataHelper
    {
        public void InsertMetadata(string path, IReadOnlyDictionary<string, string> metadata);

        public IReadOnlyDictionary<string, string> ReadMetadata(string path);
    }
}
