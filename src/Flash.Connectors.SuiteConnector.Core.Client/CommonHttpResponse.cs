/*
 * Response summary returned by the common HTTP client: status, success and Accept-version flags,
 * and raw text, with the generic type adding typed Content.
 */
using System.Net;

namespace Flash.Connectors.SuiteConnector.Core.Client
{
    public class CommonHttpResponse
    {
        public bool IsAcceptVersion { get; set; }

        public bool IsSuccessStatusCode { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public string RawContent { get; set; }
    }

    public class CommonHttpResponse<T> : CommonHttpResponse
    {
        public T Content { get; set; }
    }
}
