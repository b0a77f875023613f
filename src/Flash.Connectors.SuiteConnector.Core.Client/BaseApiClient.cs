using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Flash.Connectors.SuiteConnector.Core.Client;

/// <summary>
/// One of the named HttpClients of the Suite (its address, timeout and policies are set where they are registered)
/// and the set of common headers its requests carry.
/// </summary>
public abstract class BaseApiClient
{
    private readonly IHttpClientFactory _httpClientFactory;

    protected BaseApiClient(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public abstract string SelectedCommonHeaders { get; }

    protected abstract string ClientName { get; }

    public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        return _httpClientFactory.CreateClient(ClientName).SendAsync(request, cancellationToken);
    }
}
