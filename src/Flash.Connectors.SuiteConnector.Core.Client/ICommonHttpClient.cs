/*
 * Declares the HTTP client contract of the suite connector, where each method sends one verb to a
 * relative path and wraps the reply in CommonHttpResponse. TClient must derive from BaseApiClient,
 * and TService names the consumer, so each consumer gets its own closed generic client, as the
 * audit-trail verifier does with itself.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Flash.Connectors.SuiteConnector.Core.Client
{
    public interface ICommonHttpClient<TClient, TService> where TClient : BaseApiClient
    {
        Task<CommonHttpResponse<TResponse>> SendDeleteAsync<TResponse>(string path, Dictionary<string, string> additionalHeaders = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Only GET has switches for authorization, the repeating policy, token-info logging and
        /// error-detail logging, and all of them default to true. Callers pass these bools by
        /// position, so reordering the parameters would silently change what those calls do.
        /// </summary>
        Task<CommonHttpResponse<TResponse>> SendGetAsync<TResponse>(string path, bool useAuthorization = true, bool useRepeatingPolicy = true, Dictionary<string, string> additionalHeaders = null, bool logTokenInfo = true, bool logErrorDetails = true, CancellationToken cancellationToken = default);

        Task<CommonHttpResponse<TResponse>> SendPostAsync<TResponse>(string path, string content, Dictionary<string, string> additionalHeaders = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// This overload takes prepared HttpContent in place of a string body.
        /// </summary>
        Task<CommonHttpResponse<TResponse>> SendPostAsync<TResponse>(
            string path,
            HttpContent httpContent,
            Dictionary<string, string> additionalHeaders = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// PUT returns the non-generic CommonHttpResponse, so no response body type is declared.
        /// </summary>
        Task<CommonHttpResponse> SendPutAsync(string path, string content, Dictionary<string, string> additionalHeaders = null, CancellationToken cancellationToken = default);
    }
}
