/*
 * Describes the labware definition files read from the Suite as a read-only list of
 * name-and-content pairs, with a settable class that gives the interface a concrete shape.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Flash.Connectors.SuiteConnector.Abstractions.Api.LabwareFiles
{
    /// <summary>
    /// Downloads the labware definition files (microplate references) the Suite holds.
    /// </summary>
    public interface ILabwareFilesApiService
    {
        Task<IReadOnlyList<ILabwareFileData>> GetLabwareFilesAsync();
    }

    public interface ILabwareFileData
    {
        string FileName { get; }

        string FileContent { get; }
    }

    /// <summary>
    /// The settable properties let a JSON deserializer fill it, while callers see them read-only
    /// through the interface.
    /// </summary>
    public sealed class LabwareFileData : ILabwareFileData
    {
        public string FileName { get; set; }

        public string FileContent { get; set; }
    }
}
