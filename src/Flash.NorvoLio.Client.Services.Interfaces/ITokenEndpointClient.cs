/*
 * Asks the token endpoint for a token for the given client id.
 */
using System.Threading.Tasks;
using Flash.NorvoLio.Client.Dtos;

namespace Flash.NorvoLio.Client.Services.Interfaces
{
    public interface ITokenEndpointClient
    {
        Task<TokenResult<TokenResponse>> RequestClientCredentialsTokenAsync(string clientId);
    }
}
