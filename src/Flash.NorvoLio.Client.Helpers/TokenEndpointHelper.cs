using Flash.NorvoLio.Client.Dtos;
using Flash.NorvoLio.Client.Helpers.Interfaces;

namespace Flash.NorvoLio.Client.Helpers
{
    public class TokenEndpointHelper : ITokenEndpointHelper
    {
        /// <summary>
        /// The reason goes in the error code, since callers may put details (e.g. the lock duration) in the description.
        /// </summary>
        public TokenResult<TokenResponse> CreateAccessDeniedResult(ResultType resultType)
        {
            return new AccessDeniedResult<TokenResponse>(new IdentityError { Error = resultType.ToString() });
        }
    }
}
