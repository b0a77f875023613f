/*
 * Hands out an access token for the NorvoLio client and asks the token endpoint only when the
 * memory cache holds none. A granted token response is serialized to JSON and stored under one
 * fixed cache key, and it leaves the cache after the response's ExpiresIn seconds. A failed
 * request is logged and yields an empty string, and nothing is cached, so the next call asks
 * again. StoreAuthDetails can also be called directly, and an empty value clears the store.
 */
using System;
using System.Threading.Tasks;
using Flash.NorvoLio.Client.Dtos;
using Flash.NorvoLio.Client.Services.Interfaces;
using Flash.Utils.Serialization.Json;
using Microsoft.Extensions.Caching.Memory;
using Talbetra.Flash.Common.Logger;

namespace Flash.NorvoLio.Client.Services
{
    /// <summary>
    /// The auth details live in the shared memory cache, so every (transient) instance sees the same token.
    /// </summary>
    public class TokenStore : ITokenStore
    {
        private const string AUTH_DETAILS_KEY = "NorvoLio.AuthDetails";
        private readonly ITokenEndpointClient _tokenEndpointClient;
        private readonly IMemoryCache _memoryCache;
        private readonly IJsonConverter _jsonConverter;
        private readonly ICSWLogger _logger;

        public TokenStore(ITokenEndpointClient tokenEndpointClient, IMemoryCache memoryCache, IJsonConverter jsonConverter, ICSWLogger logger)
        {
            _tokenEndpointClient = tokenEndpointClient;
            _memoryCache = memoryCache;
            _jsonConverter = jsonConverter;
            _logger = logger;
        }

        public async Task<string> GetAccessTokenAsync(string clientId)
        {
            // The key does not include the client ID, so a cached token is returned whatever
            // clientId is passed.
            if (_memoryCache.TryGetValue(AUTH_DETAILS_KEY, out string authDetails))
            {
                return _jsonConverter.DeserializeObject<TokenResponse>(authDetails).AccessToken;
            }

            var result = await _tokenEndpointClient.RequestClientCredentialsTokenAsync(clientId);
            if (result is not TokenGrantedResult<TokenResponse>)
            {
                _logger.LogWarn($"No NorvoLio token for {clientId}: {result.Error?.Error} {result.Error?.ErrorDescription}");
                return string.Empty;
            }

            StoreAuthDetails(_jsonConverter.SerializeObject(result.Value));
            return result.Value.AccessToken;
        }

        public void StoreAuthDetails(string authDetails)
        {
            if (string.IsNullOrEmpty(authDetails))
            {
                ClearTokenStore();
                return;
            }

            var tokenResponse = _jsonConverter.DeserializeObject<TokenResponse>(authDetails);
            // The expiry is absolute and counts from now: with ExpiresIn 3600, an entry stored at
            // time t is gone at t plus one hour, and the next GetAccessTokenAsync then requests a
            // new token.
            _memoryCache.Set(AUTH_DETAILS_KEY, authDetails, DateTimeOffset.UtcNow.AddSeconds(tokenResponse.ExpiresIn));
        }

        public void ClearTokenStore()
        {
            _memoryCache.Remove(AUTH_DETAILS_KEY);
        }
    }
}
