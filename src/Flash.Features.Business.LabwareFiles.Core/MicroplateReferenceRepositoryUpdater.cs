/*
 * Rebuilds the microplate reference repository from the labware JSON files on disk. The files
 * manager supplies the paths, built-in first and then external; each file is read through the file
 * provider and deserialized with Newtonsoft.Json, and the collected references replace the
 * repository contents in one call. Rewriting external files and reloading happen under one lock,
 * so two updates cannot interleave a disk rewrite with a reload.
 */
using System;
using System.Collections.Generic;
using Flash.Connectors.SuiteConnector.Abstractions.Api.LabwareFiles;
using Flash.DataModel.Microplate;
using Flash.Features.Business.LabwareFiles.Abstractions;
using Flash.Features.Business.LabwareFiles.Core.FilesManager;
using Flash.Storages.MicroplateStore.Abstractions;
using Flash.Utils.FileSystem;
using Talbetra.Flash.Common.Logger;
using Newtonsoft.Json;

namespace Flash.Features.Business.LabwareFiles.Core
{
    internal sealed class MicroplateReferenceRepositoryUpdater : IMicroplateReferenceRepositoryUpdater
    {
        private readonly IFileProvider _fileProvider;
        private readonly ICSWLogger _logger;
        private readonly object _sync = new object();

        private readonly ILabwareFilesManager _labwareFilesManager;
        private readonly IMicroplateReferenceRepository _microplateReferenceRepository;

        public MicroplateReferenceRepositoryUpdater(
            ILabwareFilesManager labwareFilesManager, IMicroplateReferenceRepository microplateReferenceRepository,
            IFileProvider fileProvider, ICSWLogger logger)
        {
            _labwareFilesManager = labwareFilesManager;
            _microplateReferenceRepository = microplateReferenceRepository;
            _fileProvider = fileProvider;
            _logger = logger;
        }

        public void ReplaceExternalAndUpdateFromFiles(IEnumerable<ILabwareFileData> files)
        {
            // Monitor locks are reentrant, so the nested lock taken in UpdateFromFiles does not
            // deadlock on this thread.
            lock (_sync)
            {
                _labwareFilesManager.ReplaceExternalFiles(files);
                UpdateFromFiles();
            }
        }

        public void UpdateFromFiles()
        {
            lock (_sync)
            {
                // The list is built in full before ReplaceAll, so the repository is swapped in a
                // single call even when some files failed to load.
                IReadOnlyList<IMicroplateReference> microplateReferences = LoadDefinitionsFromFiles();
                _microplateReferenceRepository.ReplaceAll(microplateReferences);
            }
        }

        private IReadOnlyList<IMicroplateReference> LoadDefinitionsFromFiles()
        {
            List<IMicroplateReference> microplateReferences = new List<IMicroplateReference>();

            IReadOnlyList<LabwareFilePath> filePaths = _labwareFilesManager.GetFiles();
            foreach (LabwareFilePath filePath in filePaths)
            {
                try
                {
                    // FileName holds the absolute path that Directory.GetFiles returned, not a
                    // bare name.
                    string fileContents = _fileProvider.ReadAllText(filePath.FileName);
                    Configuration.Microplate.MicroplateReference? microplateReference =
                        JsonConvert.DeserializeObject<Configuration.Microplate.MicroplateReference>(fileContents);
                    microplateReferences.Add(microplateReference);
                }
                catch (Exception e)
                {
                    // One unreadable or malformed file is logged and skipped; the remaining files
                    // still load.
                    _logger.LogException($"Error while processing labware file: {filePath.FileName}", e);
                }
            }

            return microplateReferences;
        }
    }
}
