/*
 * Uses the same header set as SuiteApiClient but under client name "testSuite"; unlike
 * SuiteApiClient, ClientName here is not sealed.
 */
using System.Net.Http;

namespace Flash.Connectors.SuiteConnector.Core.Client
{
    internal class TestSuiteApiClient : BaseApiClient
    {
        public TestSuiteApiClient(IHttpClientFactory httpClientFactory) : base(httpClientFactory)
        {
        }

        public override string SelectedCommonHeaders => "SuiteCommonHeaders";

        protected override string ClientName => "testSuite";
    }
}
