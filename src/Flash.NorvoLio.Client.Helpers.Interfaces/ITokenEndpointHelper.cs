/*
 * Builds a denied token result from the ResultType reason.
 */
using Flash.NorvoLio.Client.Dtos;

namespace Flash.NorvoLio.Client.Helpers.Interfaces
{
    public interface ITokenEndpointHelper
    {
        TokenResult<TokenResponse> CreateAccessDeniedResult(ResultType resultType);
    }
}
