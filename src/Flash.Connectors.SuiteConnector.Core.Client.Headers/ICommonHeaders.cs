/*
 * Declares one named set of request headers that is applied to an outgoing HttpRequestMessage in
 * three parts. These are the required headers, the optional headers merged with extra caller
 * pairs, and an awaited authorization step.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Flash.Connectors.SuiteConnector.Core.Client.Headers
{
    internal interface ICommonHeaders
    {
        string HeaderSetName { get; }

        Task AddAuthorizationAsync(HttpRequestMessage requestMessage);

        /// <summary>
        /// additionalHeaders defaults to null, so an implementation has to handle a call with no
        /// extra headers.
        /// </summary>
        void AddOptional(HttpRequestMessage requestMessage, Dictionary<string, string> additionalHeaders = null);

        void AddRequired(HttpRequestMessage requestMessage);
    }
}
