/*
 * Fetches the NorvoLio health report through the typed HTTP client, skipping the call when the
 * configured Suite is local. GetAsync reads the Suite connection settings from the config cache.
 * It returns an empty HealthResponse when the host is localhost or simulation, and otherwise
 * requests the health/local endpoint. A failed or empty response is logged with its serialized
 * error and yields null, which callers must handle.
 */
using System;
using System.Threading.Tasks;
using Flash.NorvoLio.Client.Dtos;
using Flash.NorvoLio.Client.Dtos.HealthStatus;
using Flash.NorvoLio.Client.Services.Interfaces;
using Flash.Storages.Cache.Abstractions;
using Flash.Utils.Serialization.Json;
using Talbetra.Flash.Common.Logger;

namespace Flash.NorvoLio.Client.Services
{
    public class NorvoLioHealthService : INorvoLioHealthService
    {
        private const string LOCAL_ENDPOINT = "health/local";
        private readonly ICSWLogger _logger;
        private readonly IJsonConverter _jsonConverter;
        private readonly ICacheService _cacheService;
        private readonly INorvoLioHttpClient _httpClient;

        public NorvoLioHealthService(
            ICSWLogger logger,
            INorvoLioHttpClient httpClient,
            IJsonConverter jsonConverter,
            ICacheService cacheService)
        {
            _logger = logger;
            _httpClient = httpClient;
            _jsonConverter = jsonConverter;
            _cacheService = cacheService;
        }

        public async Task<HealthResponse> GetAsync()
        {
            var suiteConnectionSettings = _cacheService.GetConfigCacheItem<DataModel.Suite.SuiteConnectionSettings>(ConfigCacheKey.SuiteConnectionSettings);
            var suiteHost = new Uri(suiteConnectionSettings.Url).Host;

            //Do not need to check health of NorvoLio API since it is impossible to get connection with localhost Suite
            if (string.Equals(suiteHost, "localhost", System.StringComparison.InvariantCultureIgnoreCase) || string.Equals(suiteHost, "simulation", System.StringComparison.InvariantCultureIgnoreCase))
            {
                _logger.LogDebug("No need to check health status for localhost or simulation Suite.");
                return new HealthResponse();
            }

            var response = await _httpClient.SendGetAsync<HealthResponse>(LOCAL_ENDPOINT);

            // A success status with no body is handled like a failure.
            if (response.IsSuccessStatusCode && response.Data != null)
            {
                return response.Data;
            }

            // The error object is serialized to JSON so its full content appears in the log line.
            _logger.LogError($"Failed to get Health status: {_jsonConverter.SerializeObject(response.Error)}");
            return null;
        }
    }
}
