/*
 * Exposes only the connected flag of the shared status, read again on every access.
 */
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;

namespace Flash.Features.LowLevel.SuiteConnectionTesting.Core;

public class SuiteConnectionStatusService :ISuiteConnectionStatusService
{
    private readonly SuiteConnectionStatus _status;

    public SuiteConnectionStatusService(SuiteConnectionStatus status)
    {
        _status = status;
    }
    
    public bool IsConnected => _status.IsSuiteConnected;
}
