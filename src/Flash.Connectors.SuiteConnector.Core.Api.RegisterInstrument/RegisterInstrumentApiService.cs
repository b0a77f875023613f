/*
 * Registers this instrument with the Suite by POSTing an empty body to the "register" endpoint,
 * with the instrument details carried as request headers. The outcome is a bool. It is true only
 * for a success status code. It is false for a non-success response or for any exception, which is
 * logged and not rethrown.
 */
using Flash.Connectors.SuiteConnector.Abstractions.Api.RegisterInstrument;
using Flash.Connectors.SuiteConnector.Core.Client;
using Talbetra.Flash.Common.Logger;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Flash.Connectors.SuiteConnector.Core.Api.RegisterInstrument;

internal class RegisterInstrumentApiService : IRegisterInstrumentApiService
{
    private readonly ICommonHttpClient<SuiteApiClient, RegisterInstrumentApiService> _commonHttpClient;
    private readonly ICSWLogger _logger;
    private readonly UriService _uriService;

    public RegisterInstrumentApiService(ICommonHttpClient<SuiteApiClient, RegisterInstrumentApiService> commonHttpClient,
        ICSWLogger logger,
        UriService uriService)
    {
        _commonHttpClient = commonHttpClient;
        _logger = logger;
        _uriService = uriService;
    }

    public async Task<bool> RegisterInstrumentAsync(RegisterInstrumentRequest param)
    {
        string uri = _uriService.CreateUri("{0}register");
        // Both "nickname" and "deviceName" take DeviceName. The enum and version values are sent
        // as their ToString() text.
        var headers = new Dictionary<string, string>
        {
            { "nickname", param.DeviceName },
            { "serialNumber", param.SerialNumber },
            { "deviceName", param.DeviceName },
            { "cswVersion", param.ControlSoftwareVersion },
            { "instrumentType", param.InstrumentType.ToString() },
            { "instrumentVersion", (param.InstrumentVersion.ToString()) }
        };

        // HttpRequestException is caught before the general handler so transport failures get
        // their own log message. Both paths return false, so callers see a single outcome for
        // every failure.
        try
        {
            var response = await _commonHttpClient.SendPostAsync<string>(uri, string.Empty, headers);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogException("RegisterInstrument request exception.", ex);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogException("RegisterInstrument generic exception.", ex);
            return false;
        }
    }
}
