/*
 * Contract for one audit-trail synchronization pass, started repeatedly by the background worker.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Flash.Feature.LowLevel.SuiteSynchronization.Core.Worker
{
    public interface IAuditTrailSynchronizer
    {
        Task<bool> RunAsync(CancellationToken cancellationToken);
    }
}
