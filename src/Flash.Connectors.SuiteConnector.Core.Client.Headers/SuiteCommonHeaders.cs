/*
 * Adds the Suite header set to outgoing requests: an optional bearer token from the token store,
 * caller-supplied extra headers, and the required instrument id and Accept-version headers.
 * Settings are read from the cache on each access, so changes apply to the next request.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Flash.Common.Configuration.InstrumentSettings;
using Flash.Configuration;
using Flash.NorvoLio.Client.Services.Interfaces;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;

namespace Flash.Connectors.SuiteConnector.Core.Client.Headers;

internal class SuiteCommonHeaders : ICommonHeaders
{
    private readonly ICacheService _cacheService;
    private readonly ITokenStore _tokenStore;

    public SuiteCommonHeaders(ICacheService cacheService, ITokenStore tokenStore)
    {
        _cacheService = cacheService;
        _tokenStore = tokenStore;
    }

    public string HeaderSetName => "SuiteCommonHeaders";

    private InstrumentSettingsJson InstrumentConfig => _cacheService.GetInstrumentSettingsJson();

    private SoftwareSuiteSettings SoftwareSuiteSettings =>
        _cacheService.GetApplicationSettingsConfigJson().SoftwareSuite;

    public async Task AddAuthorizationAsync(HttpRequestMessage requestMessage)
    {
        string accessToken = await GetAccessTokenAsync();

        // With no token, the request is sent without an Authorization header instead of failing
        // here.
        if (!string.IsNullOrEmpty(accessToken))
        {
            requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
    }

    public void AddOptional(HttpRequestMessage requestMessage,
        Dictionary<string, string> additionalHeaders = null)
    {
        if (additionalHeaders is not null)
        {
            foreach ((string key, string value) in additionalHeaders)
            {
                // Headers.Add validates the name and appends to any existing values. A key already
                // present on the request therefore ends up with several values, and calling
                // AddRequired twice does the same.
                requestMessage.Headers.Add(key, value);
            }
        }
    }

    public void AddRequired(HttpRequestMessage requestMessage)
    {
        // The serial number is lower-cased with the current culture, e.g. "ABC123" becomes
        // "abc123".
        string serialNum = InstrumentConfig.GetSerialNumber().ToLower(CultureInfo.CurrentCulture);
        requestMessage.Headers.Add("instrumentid", serialNum);

        requestMessage.Headers.Add("Accept-version", SoftwareSuiteSettings.AcceptVersion);
    }

    private async Task<string> GetAccessTokenAsync()
    {
        return await _tokenStore.GetAccessTokenAsync("application");
    }
}
