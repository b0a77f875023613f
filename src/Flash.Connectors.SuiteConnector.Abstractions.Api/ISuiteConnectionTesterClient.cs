using System.Threading.Tasks;
using Flash.Connectors.SuiteConnector.Abstractions.Api.TestConnection;
using Flash.DataModel.Suite;

namespace Flash.Connectors.SuiteConnector.Abstractions.Api
{
    /// <summary>
    /// Asks a Suite address for its test-connection endpoint without authorization, with a short timeout.
    /// </summary>
    public interface ISuiteConnectionTesterClient
    {
        /// <param name="testUrl">the address is being tried out: its certificate is checked as strictly as the connected one's</param>
        Task<TestConnectionResult> TestConnectionAsync(SuiteConnectionSettings config, bool testUrl);
    }
}
