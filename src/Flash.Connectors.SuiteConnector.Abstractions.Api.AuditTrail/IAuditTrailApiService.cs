using System.Threading.Tasks;
using Flash.DataModel.Suite;

namespace Flash.Connectors.SuiteConnector.Abstractions.Api.AuditTrail
{
    /// <summary>
    /// Reports audit trail events to the audit-trail service of the Suite host.
    /// </summary>
    public interface IAuditTrailApiService
    {
        /// <returns>true when the service took the event</returns>
        Task<bool> PostEventAsync(IFlashAuditTrailTask auditTrailTask);
    }
}
