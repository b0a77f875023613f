using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Flash.DataModel.Suite;

namespace Flash.Connectors.SuiteConnector.Abstractions.Api.TestConnection
{
    /// <summary>
    /// Asks a Suite address for its test-connection endpoint through the instrument's Suite clients.
    /// </summary>
    public interface ITestConnectionService
    {
        Task<TestConnectionResult> TestConnectionWithAuthorizationAsync(SuiteConnectionSettings testConnectionSettings, CancellationToken ct);

        Task<TestConnectionResult> TestConnectionWithoutAuthorizationAsync(SuiteConnectionSettings testConnectionSettings, CancellationToken ct);
    }

    /// <param name="IsAcceptVersion">the answer carried the "Accept-version" header: the Suite speaks the instrument's version</param>
    public sealed record TestConnectionResult(HttpStatusCode StatusCode, string Content, bool IsAcceptVersion);
}
