/*
 * Wraps a typed HTTP client to send DELETE, GET, POST and PUT calls and turn the replies into
 * CommonHttpResponse objects. Each public method hands SendAsync a factory that builds a new
 * HttpRequestMessage with required, authorization and optional headers, plus a Polly context
 * naming TService. SendAsync can call that factory several times: once per attempt, and once more
 * to log a failure. On 401 replies it clears the stored auth details, waits longer on each retry
 * and tries again. Other failures become timeouts or exceptions that carry the parsed error body.
 * Successful replies are read as raw text and, for generic calls, deserialized when the text
 * parses as JSON.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Flash.Connectors.SuiteConnector.Abstractions;
using Flash.Connectors.SuiteConnector.Abstractions.Dtos;
using Flash.Connectors.SuiteConnector.Abstractions.Dtos.Exceptions;
using Flash.Connectors.SuiteConnector.Core.Client.Headers;
using Flash.NorvoLio.Client.Helpers;
using Flash.NorvoLio.Client.Services.Interfaces;
using Talbetra.Flash.Common.Logger;
using Newtonsoft.Json;
using Polly;

namespace Flash.Connectors.SuiteConnector.Core.Client;

/// <summary>
/// TClient must derive from BaseApiClient and performs the actual sends; TService is used only for
/// its type name in the Polly context.
/// </summary>
internal class CommonHttpClient<TClient, TService> : ICommonHttpClient<TClient, TService>
    where TClient : BaseApiClient
{
    private readonly ICommonHeaders _commonHeaders;
    private readonly ICSWLogger _logger;
    private readonly INorvoLioStatus _norvoLioStatus;
    private readonly ITokenStore _tokenStore;
    private readonly TClient _httpClient;

    public CommonHttpClient(
        TClient httpClient,
        ICSWLogger logger,
        ICommonHeadersFactory commonHeadersFactory,
        INorvoLioStatus norvoLioStatus,
        ITokenStore tokenStore)
    {
        _httpClient = httpClient;
        _logger = logger;
        // The header implementation is picked once, from the client's SelectedCommonHeaders, and
        // every request this instance builds shares it.
        _commonHeaders = commonHeadersFactory.GetHeaderImplementation(httpClient.SelectedCommonHeaders);
        _norvoLioStatus = norvoLioStatus;
        _tokenStore = tokenStore;
    }

    public async Task<CommonHttpResponse<TResponse>> SendDeleteAsync<TResponse>(
        string path,
        Dictionary<string, string>? additionalHeaders = null,
        CancellationToken cancellationToken = default)
    {
        // The factory must build a new request on each call, because SendAsync disposes each
        // request after its attempt and may ask for another.
        var httpResponse = await SendAsync(async () =>
        {
            var request = new HttpRequestMessage(HttpMethod.Delete, path);
            _commonHeaders.AddRequired(request);
            await _commonHeaders.AddAuthorizationAsync(request);
            _commonHeaders.AddOptional(request, additionalHeaders);
            AddPolicyContext(request);
            return request;
        }, cancellationToken: cancellationToken);

        // The response is disposed only after GetApiResponse has awaited reading its body, so the
        // content is still readable while the result is built.
        using var httpResponseDisposable = httpResponse;
        return await GetApiResponse<TResponse>(httpResponse);
    }

    /// <summary>
    /// This is the only method that exposes withAuthorization, withRepeatingPolicy and
    /// logErrorDetails; withRepeatingPolicy controls both the Polly context and SendAsync's retry
    /// on 401.
    /// </summary>
    public async Task<CommonHttpResponse<TResponse>> SendGetAsync<TResponse>(
        string path,
        bool withAuthorization = true,
        bool withRepeatingPolicy = true,
        Dictionary<string, string>? additionalHeaders = null,
        bool logTokenInfo = true,
        bool logErrorDetails = true,
        CancellationToken cancellationToken = default)
    {
        var httpResponse = await SendAsync(async () =>
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            _commonHeaders.AddRequired(request);
            _commonHeaders.AddOptional(request, additionalHeaders);

            if (withAuthorization)
                await _commonHeaders.AddAuthorizationAsync(request);

            if (withRepeatingPolicy)
                AddPolicyContext(request);

            return request;
        }, logErrorDetails, withRepeatingPolicy, cancellationToken);

        using var httpResponseDisposable = httpResponse;
        return await GetApiResponse<TResponse>(httpResponse);
    }

    public async Task<CommonHttpResponse<TResponse>> SendPostAsync<TResponse>(
        string path,
        string? content,
        Dictionary<string, string>? additionalHeaders = null,
        CancellationToken cancellationToken = default)
    {
        var httpResponse = await SendAsync(async () =>
            {
                var request = new HttpRequestMessage(HttpMethod.Post, path);
                // A null or empty string sends no body at all, rather than an empty JSON body.
                if (!string.IsNullOrEmpty(content))
                {
                    request.Content = new StringContent(content, Encoding.Default, "application/json");
                }

                _commonHeaders.AddRequired(request);
                await _commonHeaders.AddAuthorizationAsync(request);
                _commonHeaders.AddOptional(request, additionalHeaders);
                AddPolicyContext(request);
                return request;
            },
            cancellationToken: cancellationToken);

        using var httpResponseDisposable = httpResponse;
        return await GetApiResponse<TResponse>(httpResponse);
    }

    public async Task<CommonHttpResponse<TResponse>> SendPostAsync<TResponse>(
        string path,
        HttpContent? httpContent,
        Dictionary<string, string>? additionalHeaders = null,
        CancellationToken cancellationToken = default)
    {
        // The caller's content is buffered into bytes once and disposed when the method ends, so
        // every request the factory rebuilds gets its own ByteArrayContent over the same bytes.
        using var httpContentDisposable = httpContent;
        var contentBytes = httpContent != null ? await httpContent.ReadAsByteArrayAsync() : null;
        var httpResponse = await SendAsync(async () =>
            {
                var request = new HttpRequestMessage(HttpMethod.Post, path);
                if (httpContent != null)
                {
                    request.Content = new ByteArrayContent(contentBytes!);
                    // Content headers such as Content-Type are copied without validation, because
                    // the new ByteArrayContent starts with none.
                    foreach (var header in httpContent.Headers)
                    {
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }

                _commonHeaders.AddRequired(request);
                await _commonHeaders.AddAuthorizationAsync(request);
                _commonHeaders.AddOptional(request, additionalHeaders);
                AddPolicyContext(request);
                return request;
            },
            cancellationToken: cancellationToken);

        using var httpResponseDisposable = httpResponse;
        return await GetApiResponse<TResponse>(httpResponse);
    }

    /// <summary>
    /// PUT returns the non-generic response: status and raw text only, with no deserialization.
    /// </summary>
    public async Task<CommonHttpResponse> SendPutAsync(
        string path,
        string? content,
        Dictionary<string, string>? additionalHeaders = null,
        CancellationToken cancellationToken = default)
    {
        var httpResponse = await SendAsync(
            async () =>
            {
                var request = new HttpRequestMessage(HttpMethod.Put, path);
                if (!string.IsNullOrEmpty(content))
                {
                    request.Content = new StringContent(content, Encoding.Default, "application/json");
                }

                _commonHeaders.AddRequired(request);
                await _commonHeaders.AddAuthorizationAsync(request);
                _commonHeaders.AddOptional(request, additionalHeaders);
                AddPolicyContext(request);
                return request;
            },
            cancellationToken: cancellationToken);
        using var httpResponseDisposable = httpResponse;
        return await GetApiResponse(httpResponse);
    }

    /// <summary>
    /// Puts TService's type name under the key "CommonPolicy" in a Polly Context attached to the
    /// request, so a policy handler in the client pipeline can choose by service. For example, a
    /// TService class named OrdersService gives "OrdersService".
    /// </summary>
    private static void AddPolicyContext(HttpRequestMessage request)
    {
        var policyContext = new Context();
        policyContext.Add("CommonPolicy", typeof(TService).Name);
        request.SetPolicyExecutionContext(policyContext);
    }

    private async Task<CommonHttpResponse<TResponse>> GetApiResponse<TResponse>(HttpResponseMessage? response)
    {
        // IsAcceptVersion records only whether the response carried an Accept-version header.
        var apiResponse = new CommonHttpResponse<TResponse>
        {
            StatusCode = response.StatusCode,
            IsSuccessStatusCode = response.IsSuccessStatusCode,
            IsAcceptVersion = IsAcceptVersionHeaderPresent(response!),
        };
        var rawContent = await response.Content.ReadAsStringAsync();
        apiResponse.RawContent = rawContent;

        // When TResponse is string, or the body is empty or not JSON, Content keeps its default
        // and callers must use RawContent instead.
        if (typeof(TResponse) != typeof(string) && IsValidJson(rawContent))
        {
            apiResponse.Content = JsonConvert.DeserializeObject<TResponse>(rawContent);
        }

        return apiResponse;
    }

    private async Task<CommonHttpResponse> GetApiResponse(HttpResponseMessage response)
    {
        var apiResponse = new CommonHttpResponse
        {
            StatusCode = response.StatusCode,
            IsSuccessStatusCode = response.IsSuccessStatusCode,
        };
        var rawContent = await response.Content.ReadAsStringAsync();
        apiResponse.RawContent = rawContent;
        return apiResponse;
    }

    /// <summary>
    /// Null or whitespace bodies return false without logging. A body that fails to parse is logged
    /// by its first 100 characters, so a 250-character body logs characters 0–99 and a 40-character
    /// body logs all 40.
    /// </summary>
    private bool IsValidJson(string? rawContent)
    {
        if (string.IsNullOrWhiteSpace(rawContent))
        {
            return false;
        }

        try
        {
            Newtonsoft.Json.Linq.JToken.Parse(rawContent);
            return true;
        }
        catch (JsonReaderException e)
        {
            _logger.LogError("Response is not a valid json: " + rawContent.Substring(0, Math.Min(rawContent.Length, 100)), e);
            return false;
        }
        catch (Exception e)
        {
            _logger.LogError("Error during serialization response to json: " + rawContent.Substring(0, Math.Min(rawContent.Length, 100)), e);
            return false;
        }
    }

    /// <summary>
    /// Works on the innermost exception. Socket failures log only the message, error code, URI and
    /// method. Every other failure logs the request with its bearer token redacted, then the
    /// response headers and body when a response exists.
    /// </summary>
    private async Task LogErrorDetails(HttpRequestException requestException, HttpResponseMessage? responseMessage, HttpRequestMessage requestMessage)
    {
        var exception = requestException.GetBaseException();

        if (exception is SocketException socketException)
        {
            _logger.LogError($"SocketException: {socketException.Message} SocketErrorCode: {socketException.SocketErrorCode}.");
            _logger.LogError($"RequestUri: {requestMessage.RequestUri}, Method: {requestMessage.Method}.");
        }
        else
        {
            _logger.LogError("Request error occurred, " + requestException.Message);
            _logger.LogError($"Request headers: {RedactAuthorizationToken(requestMessage.ToString())}");
            if (responseMessage != null)
            {
                _logger.LogError($"Response headers: {responseMessage}");
            }

            // Errors while reading the body are logged and swallowed, so logging never replaces
            // the original exception.
            try
            {
                if (responseMessage != null)
                {
                    var responseBody = await responseMessage.Content?.ReadAsStringAsync()!;
                    if (!string.IsNullOrEmpty(responseBody))
                    {
                        _logger.LogError("Response body: " + responseBody);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogException("Can't get response body", ex);
            }
        }
    }

    /// <summary>
    /// Loops only to retry 401 replies. Every other path either returns a successful response or
    /// throws.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        Func<Task<HttpRequestMessage>> request,
        bool logErrorDetails = true,
        bool repeatIfUnauthorized = true,
        CancellationToken cancellationToken = default)
    {
        // Counts 401 retries so far. It also sets the wait before the next attempt and is capped
        // by MaxRetryCount.
        var retryCounter = 0;
        while (true)
        {
            HttpResponseMessage? response = default;

            try
            {
                using var httpRequestMessageDisposable = await request.Invoke();

                // The delay comes after the request is built and before it is sent. The first
                // attempt, with the counter at 0, does not wait.
                await WaitOnRetry(retryCounter);

                response = await _httpClient.SendAsync(httpRequestMessageDisposable, cancellationToken);

                // Example with MaxRetryCount 3: 401s at counters 0, 1 and 2 retry after waits of
                // 1000, 2000 and 3000 ms. A fourth 401 at counter 3 falls through to
                // EnsureSuccessStatusCode and throws.
                if (repeatIfUnauthorized
                    && response.StatusCode == HttpStatusCode.Unauthorized
                    && retryCounter < _norvoLioStatus.MaxRetryCount)
                {
                    // Writes an empty string over the stored auth details before the next attempt
                    // rebuilds the request and its authorization header.
                    _tokenStore.StoreAuthDetails(string.Empty);

                    if (logErrorDetails)
                        _logger.LogError($"RESPONSE UNAUTHORIZED {retryCounter}, trying again");

                    retryCounter++;
                    // Each rejected response is disposed before looping, because only the final
                    // response is handed back to the caller.
                    response.Dispose();
                    continue;
                }

                // Any non-success status throws HttpRequestException here. The catch below then
                // still has the response, so it can log and parse its body.
                response.EnsureSuccessStatusCode();

                return response;
            }
            catch (HttpRequestException httpRequestException)
            {
                if (logErrorDetails)
                {
                    // The attempt's request was already disposed with the try scope, so the
                    // factory builds another one just for logging; this runs the header and
                    // authorization steps again.
                    using var httpRequestMessageDisposable = await request.Invoke();
                    await LogErrorDetails(httpRequestException, response, httpRequestMessageDisposable);
                }

                // The response is null when the send itself failed.
                // PrepareSuiteHttpRequestException returns the original exception in that case.
                throw await PrepareSuiteHttpRequestException(httpRequestException, response!);
            }
            catch (InvalidOperationException invalidOperationException)
                when (invalidOperationException.Message.Contains("The request message was already sent. Cannot send the same request message multiple times."))
            {
                throw new SuiteHttpClientException(invalidOperationException, ErrorCodes.IncorrectHttpMethodOrUri);
            }
            catch (TaskCanceledException taskCanceledException)
            {
                // A cancellation whose token was not cancelled is reported as a TimeoutException.
                // A cancellation from a cancelled token is rethrown unchanged.
                if (!taskCanceledException.CancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException("Timeout occurred while trying to connect", taskCanceledException);
                }

                throw;
            }
            catch (Exception e)
            {
                // Unexpected errors are logged, any received response is disposed, and the
                // exception is rethrown as is.
                _logger.LogError(e);
                if (response != default)
                {
                    response.Dispose();
                }

                throw;
            }
        }
    }

    /// <summary>
    /// Linear backoff: retry n waits n seconds, for example 1000 ms on the first retry and 2000 ms
    /// on the second. The delay is not tied to the cancellation token.
    /// </summary>
    private async Task WaitOnRetry(
        int retryCounter)
    {
        if (retryCounter > 0)
        {
            var waitTime = 1000 * retryCounter;
            _logger.LogWarn($"Retry on unauthorized {retryCounter}, waiting {waitTime}ms. IsMasterHealthy {_norvoLioStatus.IsMasterHealthy}.");
            await Task.Delay(waitTime);
        }
    }

    /// <summary>
    /// Returns the original exception when there is no response, when the body is not JSON, or when
    /// it deserializes to null (as an empty body or "null" does). Otherwise it wraps the exception
    /// in a SuiteHttpRequestException carrying the parsed body and its message.
    /// </summary>
    private async Task<HttpRequestException> PrepareSuiteHttpRequestException(
        HttpRequestException exception,
        HttpResponseMessage? response)
    {
        if (response is null)
        {
            return exception;
        }

        var rawResponseContent = await response.Content.ReadAsStringAsync();

        SuiteErrorBody? suiteErrorBody;
        try
        {
            suiteErrorBody = JsonConvert.DeserializeObject<SuiteErrorBody>(rawResponseContent);
        }
        catch (JsonException)
        {
            return exception;
        }

        if (suiteErrorBody is null)
        {
            return exception;
        }

        return new SuiteHttpRequestException(suiteErrorBody.Message, exception, suiteErrorBody);
    }

    /// <returns>Returns true if "Accept-version" header is present in response message. Returns false if it is not</returns>
    private bool IsAcceptVersionHeaderPresent(HttpResponseMessage responseMessage)
    {
        // Checks only response headers, not content headers. HttpHeaders lookups ignore case, so
        // "accept-version" also matches.
        return responseMessage.Headers.TryGetValues("Accept-version", out _);
    }

    /// <summary>
    /// Group 1 keeps the "Authorization: Bearer " prefix and group 2 takes the next run of
    /// non-space characters. For example, "Authorization: Bearer abc.def" becomes "Authorization:
    /// Bearer [REDACTED]".
    /// </summary>
    private static readonly Regex _authRegex = new Regex(@"(Authorization:\s*Bearer\s*)(\S+)", RegexOptions.Compiled);

    private string RedactAuthorizationToken(string requestMessage)
        => _authRegex.Replace(requestMessage, "$1[REDACTED]");
}
