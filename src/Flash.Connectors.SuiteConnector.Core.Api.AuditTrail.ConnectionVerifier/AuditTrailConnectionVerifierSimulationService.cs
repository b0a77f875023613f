/*
 * Implements IAuditTrailConnectionVerifier by returning true on every call, with no network
 * request and no logging.
 */
using System.Threading.Tasks;
using Flash.Connectors.SuiteConnector.Abstractions.Api.AuditTrail;

namespace Flash.Connectors.SuiteConnector.Core.Api.AuditTrail.ConnectionVerifier
{
    internal class AuditTrailConnectionVerifierSimulationService : IAuditTrailConnectionVerifier
    {
        public async Task<bool> IsAvailableAsync()
        {
            return true;
        }
    }
}
