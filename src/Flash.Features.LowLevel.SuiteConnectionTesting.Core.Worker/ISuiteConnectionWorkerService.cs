namespace Flash.Features.LowLevel.SuiteConnectionTesting.Core.Worker;

/// <summary>
/// One connection test of the current Suite address, and what follows from a change of its outcome.
/// </summary>
public interface ISuiteConnectionWorkerService
{
    Task DoTest(CancellationToken cancellationToken);
}
