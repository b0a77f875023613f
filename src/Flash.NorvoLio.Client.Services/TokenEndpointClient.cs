/*
 * Requests an access token with the OAuth client-credentials grant: the client ID goes as a
 * form-encoded POST to the token endpoint. The reply becomes either a granted result or an error
 * result.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Flash.NorvoLio.Client.Dtos;
using Flash.NorvoLio.Client.Services.Interfaces;

namespace Flash.NorvoLio.Client.Services
{
    public class TokenEndpointClient : ITokenEndpointClient
    {
        private const string TOKEN_ENDPOINT = "connect/token";
        private readonly INorvoLioHttpClient _httpClient;

        public TokenEndpointClient(INorvoLioHttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task<TokenResult<TokenResponse>> RequestClientCredentialsTokenAsync(string clientId)
        {
            using var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "client_credentials" },
                { "client_id", clientId }
            });

            var response = await _httpClient.SendPostAsync<TokenResponse>(TOKEN_ENDPOINT, content);
            // A 2xx status with an empty body still counts as a failure. The error result carries
            // the response's error text as its description.
            if (response.IsSuccessStatusCode && response.Data != null)
            {
                return new TokenGrantedResult<TokenResponse>(response.Data);
            }

            return new UnexpectedErrorResult<TokenResponse>(new IdentityError { Error = "Error", ErrorDescription = response.Error });
        }
    }
}
