/*
 * Makes the current user trust the certificate that the Suite host presents on its HTTPS port.
 * UpdateStoreAsync connects to the host of the configured Suite URL, on the HTTPS port from the
 * cached settings. The TLS validation callback records whether the chain was trusted and which
 * certificate to keep. After the handshake, a kept certificate that is within its validity period
 * is added to the root store. The method returns true when the certificate was trusted already or
 * has just been added.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.LowLevel.SuiteConnectionTesting.Core;

/// <summary>
/// Asks NorvoLio (the Suite host, NorvoLioSettings.HttpsPortNumber) for its certificate; one the instrument does not trust
/// yet, which is issued to the host and in its validity time, goes into the user's root store (NorvoLio's own certificate).
/// </summary>
internal sealed class TrustCertificateService : ITrustCertificateService
{
    /// <summary>
    /// One limit covers the connect and the handshake together, since both use the same
    /// cancellation token.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    private readonly ISoftwareSuiteConfiguration _softwareSuiteConfiguration;
    private readonly ICacheService _cacheService;
    private readonly ICSWLogger _logger;

    public TrustCertificateService(ISoftwareSuiteConfiguration softwareSuiteConfiguration, ICacheService cacheService, ICSWLogger logger)
    {
        _softwareSuiteConfiguration = softwareSuiteConfiguration;
        _cacheService = cacheService;
        _logger = logger;
    }

    public async Task<bool> UpdateStoreAsync()
    {
        string host = new Uri(_softwareSuiteConfiguration.Url).Host;
        int port = _cacheService.GetNorvoLioSettingsConfigJson().HttpsPortNumber;
        bool trusted = false;
        X509Certificate2 presented = null;

        try
        {
            using var cancellation = new CancellationTokenSource(Timeout);
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, cancellation.Token);
            await using var sslStream = new SslStream(client.GetStream(), false, (_, certificate, _, errors) =>
            {
                // The certificate counts as trusted only when there is no policy error at all; any
                // other result goes to the checks after the handshake.
                trusted = errors == SslPolicyErrors.None;
                // only the server's own certificate, and only when it is issued to this host and is no issuer of others
                presented = certificate is null || errors != SslPolicyErrors.RemoteCertificateChainErrors ? null : new X509Certificate2(certificate);
                if (presented?.Extensions.OfType<X509BasicConstraintsExtension>().Any(c => c.CertificateAuthority) is true)
                    presented = null;
                // Accepting every certificate lets the handshake finish, so the callback's
                // findings can be used; the stream is never used to send data.
                return true;
            });
            // The handshake is what invokes the callback above, which sets both captured locals
            // during this call.
            await sslStream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, cancellation.Token);
        }
        catch (Exception e) when (e is SocketException or IOException or OperationCanceledException or System.Security.Authentication.AuthenticationException)
        {
            // Only these connection and handshake failures become a logged false; other exceptions
            // propagate to the caller.
            _logger.LogWarn($"NorvoLio certificate could not be read from {host}:{port}: {e.Message}");
            return false;
        }

        // Returns without touching the store when the certificate is already trusted, when the
        // callback kept no certificate, or when the local time is outside NotBefore to NotAfter;
        // in the last two cases the result is false.
        if (trusted || presented is null || presented.NotBefore > DateTime.Now || presented.NotAfter < DateTime.Now)
        {
            return trusted;
        }

        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(presented);
        _logger.LogInfo($"NorvoLio certificate trusted: {presented.Subject}, thumbprint {presented.Thumbprint}.");
        return true;
    }
}
