/*
 * Checks whether a Suite address answers at its "test-connection" endpoint and packs the status
 * code, body and Accept-version flag into a TestConnectionResult. One method sends the GET through
 * the suite-typed client with the second argument true. The other sends it through the test-suite
 * client with that argument false. Otherwise both run the same steps. Neither method throws for
 * failed requests: each failure is logged and turned into a result whose version flag is false.
 */
using Flash.Connectors.SuiteConnector.Abstractions.Api;
using Flash.Connectors.SuiteConnector.Abstractions.Api.TestConnection;
using Flash.Connectors.SuiteConnector.Core.Client;
using Flash.DataModel.Suite;
using Talbetra.Flash.Common.Logger;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Flash.Connectors.SuiteConnector.Core.Api.TestConnection;

internal class TestConnectionService : ITestConnectionService
{
    private const string TEST_URL = "test-connection";
    private readonly ICommonHttpClient<TestSuiteApiClient, TestConnectionService> _testSuiteHttpClient;
    private readonly ICommonHttpClient<SuiteApiClient, TestConnectionService> _suiteHttpClient;
    private readonly ICSWLogger _logger;

    public TestConnectionService(ICommonHttpClient<TestSuiteApiClient, TestConnectionService> testSuiteHttpClient,
        ICommonHttpClient<SuiteApiClient, TestConnectionService> suiteHttpClient, ICSWLogger logger)
    {
        _testSuiteHttpClient = testSuiteHttpClient;
        _suiteHttpClient = suiteHttpClient;
        _logger = logger;
    }

    public async Task<TestConnectionResult> TestConnectionWithAuthorizationAsync(
        SuiteConnectionSettings testConnectionSettings, CancellationToken ct)
    {
        string uri = testConnectionSettings.Url + TEST_URL;

        try
        {
            // The common HTTP client interprets the flags passed to SendGetAsync. This call and
            // the one in the other method differ only in the client and the second argument.
            CommonHttpResponse<string> response =
                await _suiteHttpClient.SendGetAsync<string>(uri, true, false, null, false, true, ct);
            _logger.LogDebug($"Connection check - examine connected Suite address - succeeded. " +
                             $"StatusCode: {response.StatusCode}, AcceptVersion: {response.IsAcceptVersion}, Content:{response.Content}.");
            return new TestConnectionResult(response.StatusCode, response.Content, response.IsAcceptVersion);
        }

        catch (HttpRequestException we)
        {
            // StatusCode is null when no response arrived, for example on a failed connect, and in
            // that case the log omits it.
            string statusCode = !we.StatusCode.HasValue ? string.Empty : $"StatusCode: {we.StatusCode}, ";

            _logger.LogException("Connection check - examine connected Suite address - fail. " + statusCode +
                                 $"Message: {we.Message}", we);

            // Without a response code the result reports 503 ServiceUnavailable, so callers still
            // get a status to show.
            HttpStatusCode status = we.StatusCode ?? HttpStatusCode.ServiceUnavailable;
            return new TestConnectionResult(status, we.Message, false);
        }
        catch (Exception tc) when (tc is TaskCanceledException)
        {
            // TaskCanceledException covers both cancellation of the caller's token and an HTTP
            // timeout. Both map to 503, with the exception message as content.
            _logger.LogException($"Connection check - examine new suite address - fail. Message: {tc.Message}", tc);
            return new TestConnectionResult(HttpStatusCode.ServiceUnavailable, tc.Message, false);
        }
        catch (Exception ex)
        {
            // Any other exception raised inside the try, including errors while reading the
            // response, also maps to 503 instead of propagating.
            _logger.LogException("Connection check - examine connected Suite address - fail.", ex);
            return new TestConnectionResult(HttpStatusCode.ServiceUnavailable, ex.Message, false);
        }
    }

    public async Task<TestConnectionResult> TestConnectionWithoutAuthorizationAsync(
        SuiteConnectionSettings testConnectionSettings, CancellationToken ct)
    {
        // Same URL rule as above: the configured Url must already end with '/'.
        string uri = testConnectionSettings.Url + TEST_URL;

        try
        {
            CommonHttpResponse<string> response =
                await _testSuiteHttpClient.SendGetAsync<string>(uri, false, false, null, false, true, ct);
            _logger.LogDebug($"Connection check - examine new suite address - succeeded. " +
                             $"StatusCode: {response.StatusCode}, AcceptVersion: {response.IsAcceptVersion}, Content:{response.Content}.");
            return new TestConnectionResult(response.StatusCode, response.Content,
                response.IsAcceptVersion);
        }

        catch (HttpRequestException we)
        {
            string statusCode = !we.StatusCode.HasValue ? string.Empty : $"StatusCode: {we.StatusCode}, ";

            _logger.LogException("Connection check - examine new suite address - fail. " + statusCode +
                                 $"Message: {we.Message}", we);

            HttpStatusCode status = we.StatusCode ?? HttpStatusCode.ServiceUnavailable;
            return new TestConnectionResult(status, we.Message, false);
        }
        catch (Exception tc) when (tc is TaskCanceledException)
        {
            _logger.LogException($"Connection check - examine new suite address - fail. Message: {tc.Message}", tc);
            return new TestConnectionResult(HttpStatusCode.ServiceUnavailable, tc.Message, false);
        }
        catch (Exception ex)
        {
            _logger.LogException("Connection check - examine new suite address - fail.", ex);
            return new TestConnectionResult(HttpStatusCode.ServiceUnavailable, ex.Message, false);
        }
    }
}
