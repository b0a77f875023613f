/*
 * Contract for a synchronizer whose RunAsync pass the worker loop restarts only after the previous
 * pass has completed.
 */
using System.Threading;
using System.Threading.Tasks;

using Flash.DataModel.Suite;

namespace Flash.Feature.LowLevel.SuiteSynchronization.Core.Worker
{
    public interface IActivitySynchronizer
    {
        Task<bool> RunAsync(CancellationToken cancellationToken);

        Task ProcessTaskImmediatelyAsync(IFlashTaskParam task);
    }
}
