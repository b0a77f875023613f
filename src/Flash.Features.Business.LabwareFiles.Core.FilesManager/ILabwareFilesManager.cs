using System.Collections.Generic;
using Flash.Connectors.SuiteConnector.Abstractions.Api.LabwareFiles;

// ReSharper disable once CheckNamespace
namespace Flash.Features.Business.LabwareFiles.Core.FilesManager
{
    /// <summary>
    /// This service is responsible to perform actions on labware definition files: json.
    /// 1. files can be provided by user (fake suite) - named buildInFiles
    /// 2. files can be downloaded from suite - named external files - they will remove/override all files
    /// </summary>
    internal interface ILabwareFilesManager
    {
        /// <summary>
        /// Each returned path is read and parsed in order by the updater; a file that fails is
        /// skipped there.
        /// </summary>
        IReadOnlyList<LabwareFilePath> GetFiles();
        /// <summary>
        /// Callers pass the full downloaded set.
        /// </summary>
        void ReplaceExternalFiles(IEnumerable<ILabwareFileData> files);
    }
}
