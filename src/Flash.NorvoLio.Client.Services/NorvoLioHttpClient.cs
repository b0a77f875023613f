/*
 * Sends GET and POST requests to NorvoLio through one shared HttpClient and wraps every outcome in
 * a NorvoLioResponse. Each request's absolute URI is rebuilt per call: it keeps only the host of
 * the Suite connection URL, with https and the NorvoLio HTTPS port from the cache. On success the
 * body is deserialized as T. A non-success status gives the status code and body as the error, and
 * an HttpRequestException gives its message.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Flash.DataModel.Suite;
using Flash.NorvoLio.Client.Dtos;
using Flash.NorvoLio.Client.Services.Interfaces;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Utils.Serialization.Json;

namespace Flash.NorvoLio.Client.Services
{
    /// <summary>
    /// NorvoLio runs on the Suite host; the address is taken on every call, as the Suite address may change.
    /// </summary>
    public class NorvoLioHttpClient : INorvoLioHttpClient
    {
        private readonly HttpClient _httpClient;
        private readonly ICacheService _cacheService;
        private readonly IJsonConverter _jsonConverter;

        public NorvoLioHttpClient(HttpClient httpClient, ICacheService cacheService, IJsonConverter jsonConverter)
        {
            _httpClient = httpClient;
            _cacheService = cacheService;
            _jsonConverter = jsonConverter;
        }

        public Task<NorvoLioResponse<T>> SendGetAsync<T>(string relativeUri)
        {
            return SendAsync<T>(new HttpRequestMessage(HttpMethod.Get, CreateUri(relativeUri)));
        }

        public Task<NorvoLioResponse<T>> SendPostAsync<T>(string relativeUri, HttpContent content)
        {
            return SendAsync<T>(new HttpRequestMessage(HttpMethod.Post, CreateUri(relativeUri)) { Content = content });
        }

        private Uri CreateUri(string relativeUri)
        {
            // Only the host of the Suite URL is kept, and its scheme and port are replaced. With a
            // port of 5001 and "health/local", the request goes to that host on https at port
            // 5001, path /health/local.
            var suiteHost = new Uri(_cacheService.GetConfigCacheItem<SuiteConnectionSettings>(ConfigCacheKey.SuiteConnectionSettings).Url).Host;
            var port = _cacheService.GetNorvoLioSettingsConfigJson().HttpsPortNumber;
            return new Uri(new Uri($"https://{suiteHost}:{port}/"), relativeUri);
        }

        private async Task<NorvoLioResponse<T>> SendAsync<T>(HttpRequestMessage request)
        {
            try
            {
                // The request, and through it a POST's content, is disposed after the send, so
                // content passed in cannot be sent twice.
                using (request)
                using (var response = await _httpClient.SendAsync(request))
                {
                    var body = await response.Content.ReadAsStringAsync();
                    // The body is read before the status is checked, so failures keep it. For
                    // example, a 401 with body "denied" gives Error "401 denied", and
                    // IsSuccessStatusCode stays false.
                    return response.IsSuccessStatusCode
                        ? new NorvoLioResponse<T> { IsSuccessStatusCode = true, Data = _jsonConverter.DeserializeObject<T>(body) }
                        : new NorvoLioResponse<T> { Error = $"{(int)response.StatusCode} {body}" };
                }
            }
            catch (HttpRequestException e)
            {
                // Only HttpRequestException becomes an error response. Other exceptions, such as a
                // timeout's TaskCanceledException or a deserialization failure, reach the caller.
                return new NorvoLioResponse<T> { Error = e.Message };
            }
        }
    }
}
