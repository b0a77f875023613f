using System.Threading;
using System.Threading.Tasks;

namespace Flash.Features.LowLevel.TimeSynchronization.Abstractions;

/// <summary>
/// Compares the instrument's clock with the Suite's when asked to (a Suite that refuses the instrument's tokens
/// may do so because the clocks differ).
/// </summary>
public interface ITimeSynchronizationHelper
{
    /// <summary>
    /// Does the comparison asked for, if any (called on every connection test).
    /// </summary>
    Task SynchronizeTime(CancellationToken cancellationToken);

    /// <summary>
    /// Asks for a comparison on the next call of <see cref="SynchronizeTime"/>.
    /// </summary>
    void SynchronizeTimeWithSuite();
}
