/*
 * Binds BaseApiClient to client name "suite" and the "SuiteCommonHeaders" set, the name
 * SuiteCommonHeaders reports as HeaderSetName.
 */
using System.Net.Http;

namespace Flash.Connectors.SuiteConnector.Core.Client;

public class SuiteApiClient : BaseApiClient
{
    public SuiteApiClient(IHttpClientFactory httpClientFactory) : base(httpClientFactory)
    {
    }

    public override string SelectedCommonHeaders => "SuiteCommonHeaders";

    protected sealed override string ClientName => "suite";
}
