/*
 * Post-configures named JWT bearer options for two authentication schemes. For the NorvoLio scheme
 * it points the authority at the host of the cached suite connection URL on the configured HTTPS
 * port. It also installs a back-channel handler whose certificate callback checks validity dates
 * before handing off to CertificateValidator. For the local scheme it validates tokens by
 * signature only, with a symmetric key built from an environment variable, and any other options
 * name makes PostConfigure throw.
 */
using Flash.Common.Services.Security.Abstractions;
using Flash.Common.Services.Security.Abstractions.Exceptions;
using Flash.Configuration;
using Flash.DataModel.Suite;
using Flash.Storages.Cache.Abstractions;
using Flash.Utils.Platform.Interfaces;
using Talbetra.Flash.Common.Logger;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Flash.UIService.Configuration;

public class JwtBearerOptionsPostConfiguration : IPostConfigureOptions<JwtBearerOptions>
{
    private const string SchemeNorvoLio = "scheme-norvolio";
    private const string SchemeLocal = "scheme-local";
    private const string FlashRandomCode = "FLASH_RANDOM_CODE";

    private readonly ICSWLogger _logger;
    private readonly ICacheService _cacheService;
    private readonly IEnvironmentVariableProvider _environmentVariableProvider;
    private readonly NorvoLioSettings _norvoLioSettings;

    public JwtBearerOptionsPostConfiguration(
        ICSWLogger logger,
        ICacheService cacheService,
        IConfiguration configuration,
        IEnvironmentVariableProvider environmentVariableProvider
    )
    {
        _logger = logger;
        _cacheService = cacheService;
        // Binds the whole configuration root, not a section, to a new NorvoLioSettings once at
        // construction, so later configuration changes are not seen here.
        _norvoLioSettings = configuration.Get<NorvoLioSettings>();
        _environmentVariableProvider = environmentVariableProvider;
    }

    /// <summary>
    /// The options system calls this for each named JwtBearerOptions instance it builds, so every
    /// JWT bearer scheme must use one of the two names or building its options fails with
    /// SecurityTokenException.
    /// </summary>
    public void PostConfigure(string name, JwtBearerOptions options)
    {
        switch (name)
        {
            case SchemeNorvoLio:
                {
                    var settings = _cacheService.GetConfigCacheItem<SuiteConnectionSettings>(ConfigCacheKey.Settings);
                    // Only the host of the cached suite URL is kept; the authority always uses
                    // https on HttpsPortNumber, whatever scheme, port or path the cached URL has.
                    options.Authority =
                        $"https://{new Uri(settings.Url).Host}:{_norvoLioSettings.HttpsPortNumber}";

                    options.BackchannelHttpHandler = new HttpClientHandler
                    {
                        ServerCertificateCustomValidationCallback = (_, certificate, _, sslPolicyErrors) =>
                        {
                            var x509Certificate = new X509Certificate2(certificate);

                            // The date check runs before CertificateValidator and compares against
                            // local time; an expired or not-yet-valid certificate logs a warning
                            // and throws rather than returning false.
                            if (x509Certificate.NotBefore > DateTime.Now ||
                                x509Certificate.NotAfter < DateTime.Now)
                            {
                                var message = $"NorvoLio certificate is out of an acceptable time range. " +
                                              $"Not before: {x509Certificate.NotBefore}, NotAfter: {x509Certificate.NotAfter}";

                                _logger.LogWarn(message);
                                throw new CertificateDateException(message);
                            }

                            // CertificateValidator decides the result from the certificate and
                            // policy errors; the callback passed in only logs the thumbprint,
                            // issuer and errors when invoked.
                            return CertificateValidator.Validate(certificate, sslPolicyErrors, _ =>
                            {
                                _logger.LogError($"Invalid backchannel certificate: " +
                                                 $"ThumbPrint - {certificate.GetCertHashString()}, Issuer - {certificate.Issuer}, Error - {sslPolicyErrors}");
                            });
                        }
                    };
                    break;
                }
            case SchemeLocal:
                // Issuer and audience are not checked, so a token is accepted on its signature
                // alone; the key is the UTF-8 bytes of the FLASH_RANDOM_CODE variable, read when
                // the options are configured.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ValidateIssuerSigningKey = true,
                    RequireSignedTokens = true,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_environmentVariableProvider.GetEnvironmentVariable(FlashRandomCode)))
                };
                break;
            default: throw new SecurityTokenException("Unknown scheme");
        }
    }
}
