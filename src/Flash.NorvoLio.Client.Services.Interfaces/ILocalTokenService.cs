using System.Threading.Tasks;
using Flash.NorvoLio.Client.Dtos;

namespace Flash.NorvoLio.Client.Services.Interfaces
{
    /// <summary>
    /// Tokens for the built-in users, issued by the instrument itself ("local" issuer) when NorvoLio is not there.
    /// </summary>
    public interface ILocalTokenService
    {
        Task<TokenResult<TokenResponse>> GetUserAccessTokenAsync(string userName, string password);

        Task<TokenResult<TokenResponse>> RefreshAccessTokenLocal(string refreshToken);
    }
}
