using System.Threading.Tasks;

namespace Flash.Connectors.SuiteConnector.Abstractions.Api.AuditTrail
{
    /// <summary>
    /// Whether the audit-trail service of the Suite host answers healthy.
    /// </summary>
    public interface IAuditTrailConnectionVerifier
    {
        Task<bool> IsAvailableAsync();
    }
}
