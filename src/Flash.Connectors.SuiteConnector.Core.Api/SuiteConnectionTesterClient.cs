/*
 * Probes a Suite URL's test-connection endpoint with a fresh, short-lived HttpClient. Its TLS
 * check is stricter when the URL is the one already cached as connected or when a test is
 * requested. The cached Suite settings are read once in the constructor, so this instance does not
 * see later cache changes. Request failures, timeouts and certificate exceptions are not caught
 * here and reach the caller.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Flash.Configuration;
using Flash.Connectors.SuiteConnector.Abstractions.Api;
using Flash.Connectors.SuiteConnector.Abstractions.Api.TestConnection;
using Flash.DataModel.Suite;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Talbetra.Flash.Common.Logger;
using Flash.Common.Services.Security.Abstractions;
using Flash.Common.Services.Security.Abstractions.Exceptions;

namespace Flash.Connectors.SuiteConnector.Core.Api;

internal sealed class SuiteConnectionTesterClient : ISuiteConnectionTesterClient
{
    private const string TEST_URL = "test-connection";
    private readonly ICSWLogger _logger;

    private readonly SoftwareSuiteSettings _softwareSuiteSettings;
    private readonly SuiteConnectionSettings _suiteConnectionSettings;

    public SuiteConnectionTesterClient(ICacheService cacheService, ICSWLogger logger)
    {
        this._logger = logger;
        this._softwareSuiteSettings = cacheService.GetApplicationSettingsConfigJson().SoftwareSuite;
        this._suiteConnectionSettings = cacheService.GetConfigCacheItem<SuiteConnectionSettings>(ConfigCacheKey.SuiteSetting);
    }

    public async Task<TestConnectionResult> TestConnectionAsync(SuiteConnectionSettings config, bool testUrl)
    {
        bool isSuiteAlreadyConnected = config.Url == _suiteConnectionSettings.Url;
        HttpClient httpClient = GetHttpClient(isSuiteAlreadyConnected, testUrl);

        using (httpClient)
        {
            // Two-second timeout; when it expires, SendAsync throws TaskCanceledException.
            httpClient.Timeout = TimeSpan.FromSeconds(2);

            Uri uri = new($"{config.Url.TrimEnd('/')}/{TEST_URL}");

            using HttpRequestMessage message = new(HttpMethod.Get, uri);
            message.Headers.Add("Accept-version", _softwareSuiteSettings.AcceptVersion);

            using HttpResponseMessage response = await httpClient.SendAsync(message);
            string body = await response.Content.ReadAsStringAsync();

            // The version flag is true only if the response carries an Accept-version header; its
            // value is not compared.
            return new TestConnectionResult(response.StatusCode, body, IsAcceptVersionHeaderPresent(response));
        }
    }

    /// <summary>
    /// The handler is owned by the returned HttpClient and is disposed together with it when the
    /// caller's using block ends.
    /// </summary>
    private HttpClient GetHttpClient(bool isSuiteAlreadyConnected, bool testUrl)
    {
        SocketsHttpHandler handler = new()
        {
            PooledConnectionLifetime = TimeSpan.FromSeconds(10),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(10),
            SslOptions = new SslClientAuthenticationOptions()
            {
                RemoteCertificateValidationCallback = new RemoteCertificateValidationCallback(

                        (_, certificate, chain, sslPolicyErrors) =>
                        {
                            // Strict path for the connected address or an explicit test. The
                            // certificate and its chain must be present and the certificate must
                            // be within its validity window before CertificateValidator runs.
                            if (isSuiteAlreadyConnected || testUrl)
                            {
                                if (certificate == default)
                                {
                                    _logger.LogWarn("Suite certificate is missing.");
                                    return false;
                                }

                                if (chain == default)
                                {
                                    _logger.LogWarn("Suite certificate chain is missing.");
                                    return false;
                                }

                                X509Certificate2 cert = new X509Certificate2(certificate);

                                // NotBefore and NotAfter are local times, matching DateTime.Now. A
                                // certificate outside this window throws instead of returning
                                // false, so the failure surfaces from inside the TLS handshake as
                                // an exception.
                                if (cert.NotBefore > DateTime.Now || cert.NotAfter < DateTime.Now)
                                {
                                    string msg = $"Suite certificate is out of an acceptable time range. " +
                                    $"Not before: {cert.NotBefore}, NotAfter: {cert.NotAfter}";
                                    _logger.LogWarn(msg);
                                    throw new CertificateDateException(msg);
                                }

                                return CertificateValidator.Validate(certificate, sslPolicyErrors);
                            }

                            // Other addresses only need a certificate that passes
                            // CertificateValidator; chain presence and dates are not checked on
                            // this path.
                            return certificate != default && CertificateValidator.Validate(certificate, sslPolicyErrors);
                        }),
            }
        };

        return new HttpClient(handler);
    }

    private bool IsAcceptVersionHeaderPresent(HttpResponseMessage responseMessage)
    {
        return responseMessage.Headers.TryGetValues("Accept-version", out _);
    }
}
