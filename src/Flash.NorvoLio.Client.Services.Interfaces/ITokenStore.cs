using System.Threading.Tasks;

namespace Flash.NorvoLio.Client.Services.Interfaces
{
    /// <summary>
    /// Keeps the instrument's own NorvoLio token (its auth details) until it expires or is dropped.
    /// </summary>
    public interface ITokenStore
    {
        /// <summary>
        /// The stored access token, or a new one for the client <paramref name="clientId"/>; empty when none can be had.
        /// </summary>
        Task<string> GetAccessTokenAsync(string clientId);

        /// <summary>
        /// Stores the auth details (the token response as JSON); empty drops them.
        /// </summary>
        void StoreAuthDetails(string authDetails);

        void ClearTokenStore();
    }
}
