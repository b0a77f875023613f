/*
 * Checks whether the audit-trail service answers its health endpoint, and returns true only when
 * the GET has a success status and a body whose Status is "OK". Every other outcome becomes false:
 * a bad status or body is logged with the status Id, and a thrown exception is caught, logged in
 * most cases, and also turned into false.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Flash.Connectors.SuiteConnector.Abstractions.Api.AuditTrail;
using Flash.Connectors.SuiteConnector.Core.Client;
using Flash.Connectors.SuiteConnector.Core.Client.Headers;
using Flash.NorvoLio.Client.Helpers;
using Talbetra.Flash.Common.Logger;

namespace Flash.Connectors.SuiteConnector.Core.Api.AuditTrail.ConnectionVerifier
{
    internal class AuditTrailConnectionVerifier : IAuditTrailConnectionVerifier
    {
        private readonly ICommonHttpClient<SuiteApiClient, AuditTrailConnectionVerifier> _commonHttpClient;

        private readonly ICSWLogger _logger;
        private readonly INorvoLioStatus _norvoLioStatus;

        public AuditTrailConnectionVerifier(ICSWLogger logger, INorvoLioStatus norvoLioStatus,
            ICommonHttpClient<SuiteApiClient, AuditTrailConnectionVerifier> commonHttpClient)
        {
            _logger = logger;
            _norvoLioStatus = norvoLioStatus;
            _commonHttpClient = commonHttpClient;
        }

        public async Task<bool> IsAvailableAsync()
        {
            try
            {
                // The second argument is useAuthorization. It is false here, so the probe is sent
                // without the authorization step, while the repeating policy and logging flags
                // keep their defaults of true.
                var healthCheckResponse = await _commonHttpClient
                   .SendGetAsync<AuditTrailHealthResponse>(SuiteEndpoints.AUDIT_TRAIL_HEALTH_CHECK, false);

                // The property pattern also fails on a null Content, so a success status with no
                // usable body still counts as unavailable.
                if (healthCheckResponse.IsSuccessStatusCode &&
                    healthCheckResponse.Content is { Status: "OK" })
                    return true;

                _logger.Error("{Id} {Message}", _norvoLioStatus.Id,
                    $"audit-trail statuscode = {healthCheckResponse.StatusCode}");
                return false;
            }
            catch (HttpRequestException e)
            {
                _logger.Error(e, "{Id} {Message}", _norvoLioStatus.Id, " Caugth exception");
                // One specific HResult adds a second log line about an invalid HTTP scheme after
                // the general one.
                if (e.HResult == unchecked((int)0x850803F6))
                    _logger.Error("{Id} {Message}", _norvoLioStatus.Id, " Invalid HTTP SCHEME is detected");
            }
            catch (SocketException e)
            {
                _logger.Error(e, "{Id} {Message}", _norvoLioStatus.Id, " Caugth socket exception");
            }
            catch (TaskCanceledException e)
            {
                // A cancellation caused by a TimeoutException is swallowed without logging, and
                // only other cancellations are logged.
                if (e.InnerException is not TimeoutException)
                    _logger.Error(e, "{Id} {Message}", _norvoLioStatus.Id, " Caugth task canceled exception");
            }
            catch (Exception e)
            {
                _logger.Error(e, "{Id} {Message}", _norvoLioStatus.Id,
                    " Caugth timeout exception while verifying connection");
            }

            // Only the catch blocks reach this line, because both paths of the try return.
            return false;
        }

    }
}
