/*
 * Pulls the current labware files from the suite API and hands them to the repository updater,
 * which rewrites the external files and reloads the microplate references. Every failure is logged
 * and swallowed, so callers of UpdateLabwareFilesAsync never see an exception.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Flash.Connectors.SuiteConnector.Abstractions.Api.LabwareFiles;
using Flash.Features.Business.LabwareFiles.Abstractions;
using Flash.Utils.Misc.Extensions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.LabwareFiles.Core
{
    internal sealed class LabwareSynchronizingService : ILabwareSynchronizingService
    {
        private readonly ICSWLogger _logger;
        private readonly ILabwareFilesApiService _labwareFilesApiService;
        private readonly IMicroplateReferenceRepositoryUpdater _microplateReferenceRepositoryUpdater;

        public LabwareSynchronizingService(
            ILabwareFilesApiService labwareFilesApiService, ICSWLogger logger,
            IMicroplateReferenceRepositoryUpdater microplateReferenceRepositoryUpdater)
        {
            _labwareFilesApiService = labwareFilesApiService;
            _logger = logger;
            _microplateReferenceRepositoryUpdater = microplateReferenceRepositoryUpdater;
        }

        public async Task UpdateLabwareFilesAsync()
        {
            try
            {
                IReadOnlyList<ILabwareFileData> labwareFiles = await _labwareFilesApiService.GetLabwareFilesAsync();
                SaveLabwareFiles(labwareFiles);
            }
            catch (Common.ServiceResponse.ServiceResponseException e)
            {
                // Service response errors are logged by message only; any other exception falls to
                // the next handler, which logs the full exception.
                _logger.LogError($"UpdateLabwareFiles exception, Message: {e.Message}");
            }
            catch (Exception e)
            {
                _logger.LogException(e.Message, e);
            }
        }

        private void SaveLabwareFiles(IReadOnlyList<ILabwareFileData> labwareFiles)
        {
            // An empty download leaves the existing external files on disk and the repository
            // untouched rather than clearing them.
            if (labwareFiles.IsEmpty())
            {
                _logger.LogInfo("Nothing to save...");
                return;
            }

            _microplateReferenceRepositoryUpdater.ReplaceExternalAndUpdateFromFiles(labwareFiles);
        }
    }
}
