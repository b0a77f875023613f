using System.Collections.Generic;
using System.Threading.Tasks;
using Flash.Connectors.SuiteConnector.Abstractions.Api.LabwareFiles;

namespace Flash.Features.Business.LabwareFiles.Abstractions
{
    /// <summary>
    /// Downloads the labware files from the Suite and makes them the instrument's microplate references.
    /// </summary>
    public interface ILabwareSynchronizingService
    {
        Task UpdateLabwareFilesAsync();
    }

    /// <summary>
    /// Loads the microplate references from the labware files (built-in and downloaded).
    /// </summary>
    public interface IMicroplateReferenceRepositoryUpdater
    {
        /// <summary>
        /// The downloaded files replace the previously downloaded ones; then the references are loaded again.
        /// </summary>
        void ReplaceExternalAndUpdateFromFiles(IEnumerable<ILabwareFileData> files);

        void UpdateFromFiles();
    }
}
