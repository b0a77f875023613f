/*
 * Talks to the suite's lab automation endpoints over HTTP: polling for the next robot command,
 * posting heartbeats, reporting unsolicited events and acknowledging finished commands. Endpoint
 * addresses come from UrlHelper, built on the suite configuration, and request bodies are
 * serialized to camelCase JSON by one shared helper. Failures are caught and logged rather than
 * thrown. The next-command poll keeps retrying until it gets a result, while the other calls
 * report failure through their return value or not at all.
 */
using Talbetra.Flash.Common.Logger;
using System.Net;
using System.Text;
using Flash.Features.Business.LabAutomation.Abstractions;
using Flash.Features.Business.LabAutomation.Abstractions.Commands;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.BookDrawer;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.CloseDrawer;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.OpenDrawer;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.RunExperiment;
using Flash.Features.Business.LabAutomation.Abstractions.Models;
using Flash.Features.Business.LabAutomation.Core.Enums;
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;
using Flash.Connectors.SuiteConnector.Core.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Flash.Features.Business.LabAutomation.Core;

internal sealed class LabAutomationApiService : ILabAutomationApiService
{
    private readonly ICommonHttpClient<SuiteApiClient, LabAutomationApiService> _commonHttpClient;
    private readonly UrlHelper _urlHelper;
    private readonly ICSWLogger _logger;
    private readonly JsonSerializerSettings _jsonSerializerSettings;

    public LabAutomationApiService(
        ICommonHttpClient<SuiteApiClient, LabAutomationApiService> commonHttpClient,
        ICSWLogger logger,
        ISoftwareSuiteConfiguration suiteConfig)
    {
        _commonHttpClient = commonHttpClient;
        _logger = logger;
        _urlHelper = new UrlHelper(suiteConfig);
        // Property names become camelCase, but dictionary keys are sent unchanged; for example, a
        // key DrawerA stays DrawerA rather than becoming drawerA.
        _jsonSerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false }
            }
        };
    }

    /// <summary>
    /// The loop ends only when a request succeeds or the suite answers 401, in which case an empty
    /// NextCommandResult is returned. Any other error is logged and the request is retried after
    /// ten seconds.
    /// </summary>
    public async Task<NextCommandResult> GetNextCommandAsync()
    {
        const int waitTilNextAttempt = 10_000; // 10 seconds
        const int retryCount = 5;
        const int currentRetryCount = 0;
        while (true)
        {
            try
            {
                var commandResult = await _commonHttpClient.SendGetAsync<NextCommandResult>(_urlHelper.NextCommandUrl);
                _logger.LogDebug($"{Constant.LA_LOG_PREF} Get next command result: {commandResult}");
                return commandResult.Content!;
            }
            catch (HttpRequestException we)
            {
                _logger.LogError($"{Constant.LA_LOG_PREF} Exception {we.StatusCode} {we.Message}", we);

                if (we.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _logger.LogCritical($"{Constant.LA_LOG_PREF} Please enable Authentication");
                    return new NextCommandResult();
                }

                if (currentRetryCount != retryCount)
                {
                    await Task.Delay(waitTilNextAttempt);
                }
            }
            catch (Exception e)
            {
                _logger.LogError($"{Constant.LA_LOG_PREF} Generic exception {e.Message}", e);
                await Task.Delay(waitTilNextAttempt);
            }
        }
    }

    /// <summary>
    /// The response is only logged and all exceptions are caught, so callers cannot tell whether
    /// the event was accepted.
    /// </summary>
    public async Task ReportUnsolicitedEventAsync(AcknowledgeBase data)
    {
        try
        {
            var dataToSend = CreateContent(data);
            var result = await _commonHttpClient.SendPostAsync<string>(_urlHelper.UnsolicitedEvent, dataToSend);
            _logger.LogDebug(
                $"{Constant.LA_LOG_PREF} Report unsolicited event, result: {result.IsSuccessStatusCode}, {result.RawContent}");
        }
        catch (HttpRequestException we)
        {
            _logger.LogError($"{Constant.LA_LOG_PREF} Exception {we.StatusCode} {we.Message}", we);
        }
        catch (Exception e)
        {
            _logger.LogError($"{Constant.LA_LOG_PREF} Generic exception {e.Message}", e);
        }
    }

    /// <summary>
    /// Returns true only for a success status code. Any exception yields false, which makes the
    /// heartbeat worker fall back to its default waiting time.
    /// </summary>
    public async Task<bool> SendInstrumentStatusAsync(InstrumentState data)
    {
        try
        {
            var dataToSend = CreateContent(data);
            var result = await _commonHttpClient.SendPostAsync<bool>(_urlHelper.HeartBeatUrl, dataToSend);
            _logger.LogDebug($"{Constant.LA_LOG_PREF} Send instrument status, is succeed: {result.IsSuccessStatusCode}, content: {result.RawContent}");
            return result.IsSuccessStatusCode;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogException($"{Constant.LA_LOG_PREF} Send instrument status failed. Check Suite connection, httpStatusCode: {ex.StatusCode}", ex);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogException($"{Constant.LA_LOG_PREF} Send instrument status.", ex);
            return false;
        }
    }

    /// <summary>
    /// Posts the command's result to its complete endpoint and maps the outcome to Succeeded or
    /// Failed, keeping the HTTP status code when one is known.
    /// </summary>
    public async Task<AcknowledgeCommandResult> AcknowledgeCommandAsync(Guid commandId, AcknowledgeBase data)
    {
        var url = _urlHelper.GetCompleteCommandUrl(commandId);
        try
        {
            var acknowledgeResult= await _commonHttpClient.SendPostAsync<string>(url, CreateContent(data));
            _logger.LogInfo($"{Constant.LA_LOG_PREF} Sending acknowledgment {data?.EventType} end, is succeeded: {acknowledgeResult.IsSuccessStatusCode}.");

            return acknowledgeResult.IsSuccessStatusCode
                ? new AcknowledgeCommandResult(commandId,AcknowledgeStatus.Succeeded, acknowledgeResult.StatusCode)
                : new AcknowledgeCommandResult(commandId,AcknowledgeStatus.Failed, acknowledgeResult.StatusCode);
        }
        catch (HttpRequestException we)
        {
            _logger.LogError($"{Constant.LA_LOG_PREF} Exception {we.StatusCode} {we.Message}", we);
            // The exception's StatusCode can be null when no response was received.
            return new AcknowledgeCommandResult(commandId, AcknowledgeStatus.Failed, we.StatusCode);
        }
        catch (Exception e)
        {
            _logger.LogError($"{Constant.LA_LOG_PREF} Generic exception {e.Message}", e);
        }
        // Reached only after a non-HTTP exception, so no status code is attached.
        return new AcknowledgeCommandResult(commandId, AcknowledgeStatus.Failed);
    }

    /// <summary>
    /// Serializes with the shared camelCase settings and logs the full body at debug level before
    /// wrapping it as UTF-8 JSON content.
    /// </summary>
    private StringContent CreateContent<T>(T data)
    {
        var content = JsonConvert.SerializeObject(data, _jsonSerializerSettings);

        _logger.LogDebug($"{Constant.LA_LOG_PREF} Request content: {content}");
        return new StringContent(content, Encoding.UTF8, "application/json");
    }
}
