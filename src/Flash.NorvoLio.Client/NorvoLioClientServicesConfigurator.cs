/*
 * Registers the NorvoLio client services in the dependency injection container. The status holder
 * and the synchronizer worker are singletons, so they share one status. The typed HTTP client gets
 * a Polly retry policy, a timeout from cached settings and a handler that checks server
 * certificates. Token, user, health and local token services are transient, while password
 * verification, which holds no state, is a singleton.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Flash.NorvoLio.Client.Helpers;
using Flash.NorvoLio.Client.Helpers.Interfaces;
using Flash.NorvoLio.Client.Services;
using Flash.NorvoLio.Client.Services.Interfaces;
using Flash.NorvoLio.Client.Worker;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Common.Services.Security.Abstractions;
using Flash.Common.Services.Security.Abstractions.Exceptions;
using Talbetra.Flash.Common.Logger;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Polly.Extensions.Http;

namespace Flash.NorvoLio.Client
{
    [ExcludeFromCodeCoverage]
    public static class NorvoLioClientServicesConfigurator
    {
        public static void ConfigureNorvoLioServices(this IServiceCollection services)
        {
            // One shared instance, so the value the worker sets is the value other consumers read.
            services.AddSingleton<INorvoLioStatus, NorvoLioStatus>();
            services.AddSingleton<NorvoLioStatusSynchronizerWorker>();

            services
                .AddHttpClient<INorvoLioHttpClient, NorvoLioHttpClient>()
                .AddPolicyHandler(GetRetryPolicy())
                .ConfigureHttpClient(
                    (sp, httpClient) =>
                    {
                        var cacheService = sp.GetRequiredService<ICacheService>();
                        var norvoLioSettings = cacheService.GetNorvoLioSettingsConfigJson();
                        // Falls back to 15 seconds when the settings or the value are missing; the
                        // timeout covers the whole send including retries, since the policy
                        // handler runs inside the client.
                        var interval = norvoLioSettings?.RequestTimeoutInSeconds ?? 15;
                        httpClient.Timeout = TimeSpan.FromSeconds(interval);
                    })
                .ConfigurePrimaryHttpMessageHandler((sp) =>
                {
                    var logger = sp.GetRequiredService<ICSWLogger>();

                    return new HttpClientHandler
                    {
                        ServerCertificateCustomValidationCallback = (_, certificate, _, sslPolicyErrors) =>
                        {
                            var certificate2 = new X509Certificate2(certificate);
                            // Dates are compared with local time; a certificate outside its
                            // validity window fails the handshake by throwing, after a warning is
                            // logged, before the general validation runs.
                            if (certificate2.NotBefore > DateTime.Now || certificate2.NotAfter < DateTime.Now)
                            {
                                var message = $"NorvoLio API certificate is out of an acceptable time range. " +
                                              $"Not before: {certificate2.NotBefore}, NotAfter: {certificate2.NotAfter}";
                                logger.LogWarn(message);
                                throw new CertificateDateException(message);
                            }

                            // The remaining checks are delegated to CertificateValidator, which
                            // receives OnInvalidCertificate as its logging callback.
                            return CertificateValidator.Validate(
                                certificate,
                                sslPolicyErrors,
                                cert => OnInvalidCertificate(cert, logger));
                        }
                    };
                });

            services.AddTransient<ITokenEndpointClient, TokenEndpointClient>();
            services.AddTransient<ITokenStore, TokenStore>();
            services.AddTransient<IUserService, UserService>();
            services.AddTransient<ITokenEndpointHelper, TokenEndpointHelper>();
            services.AddTransient<INorvoLioHealthService, NorvoLioHealthService>();
            services.AddTransient<ILocalTokenService, LocalTokenService>();
            services.AddSingleton<IPasswordVerificationService, PasswordVerificationService>();

        }

        /// <summary>
        /// Logs the thumbprint and issuer of the certificate passed in.
        /// </summary>
        private static void OnInvalidCertificate(X509Certificate certificate, ICSWLogger logger)
        {
            logger.LogError(
                "Invalid NorvoLio ssl certificate: " +
                $"ThumbPrint - {certificate.GetCertHashString()}, " +
                $"Issuer - {certificate.Issuer}");
                
        }

        /// <summary>
        /// Retries transient failures (HttpRequestException, 5xx and 408) and also 404, up to three
        /// times, waiting 2, 4 and 8 seconds, that is 2 to the power of the attempt number.
        /// </summary>
        private static IAsyncPolicy<HttpResponseMessage> GetRetryPolicy()
        {
            return HttpPolicyExtensions
                .HandleTransientHttpError()
                .OrResult(msg => msg.StatusCode == System.Net.HttpStatusCode.NotFound)
                .WaitAndRetryAsync(3, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)));
        }
    }
}
