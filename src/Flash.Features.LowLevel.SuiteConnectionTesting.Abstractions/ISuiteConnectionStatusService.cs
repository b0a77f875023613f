namespace Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;

/// <summary>
/// Whether the Suite answered the last connection test (kept by SuiteConnectionSustainerWorker).
/// </summary>
public interface ISuiteConnectionStatusService
{
    bool IsConnected { get; }
}
