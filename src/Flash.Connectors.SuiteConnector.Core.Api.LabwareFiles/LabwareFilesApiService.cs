/*
 * Reads the labware files from the Suite. The endpoint is built from the current Suite address,
 * and the answer is deserialized into concrete file records through the shared Suite client. The
 * records are then handed out under their interface.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Flash.Connectors.SuiteConnector.Abstractions.Api.LabwareFiles;
using Flash.Connectors.SuiteConnector.Core.Client;

namespace Flash.Connectors.SuiteConnector.Core.Api.LabwareFiles
{
    /// <summary>
    /// GET {Url}labware-files: [{fileName, fileContent}].
    /// </summary>
    internal class LabwareFilesApiService : ILabwareFilesApiService
    {
        private readonly ICommonHttpClient<SuiteApiClient, LabwareFilesApiService> _commonHttpClient;
        private readonly UriService _uriService;

        public LabwareFilesApiService(ICommonHttpClient<SuiteApiClient, LabwareFilesApiService> commonHttpClient, UriService uriService)
        {
            _commonHttpClient = commonHttpClient;
            _uriService = uriService;
        }

        public async Task<IReadOnlyList<ILabwareFileData>> GetLabwareFilesAsync()
        {
            var response = await _commonHttpClient.SendGetAsync<List<LabwareFileData>>(_uriService.CreateUri("{0}labware-files"));
            // An answer without content yields an empty list, so this method never returns null.
            return response.Content?.Cast<ILabwareFileData>().ToList() ?? new List<ILabwareFileData>();
        }
    }
}
