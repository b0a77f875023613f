using System.Threading;
using System.Threading.Tasks;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions.Models;

namespace Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;

public interface ISuiteEndpointTestService
{
    /// <param name="testUrl">the address is being tried out: its certificate is checked as strictly as the connected one's</param>
    Task<ConnectionCheckResult> TestConnectionAsync(bool testUrl, CancellationToken cancellationToken);
}
