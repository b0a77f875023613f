using Flash.Storages.Entities.Models;

namespace Flash.Storages.Entities.Repositories.Interfaces;

/// <summary>
/// Represents the operation available on User JWT tokens information stored on the database.
/// </summary>
public interface IFlashUserTokensRepository
{
    /// <summary>
    /// Gets the user refresh token.
    /// </summary>
    /// <param name="refreshToken">User refresh token.</param>
    /// <returns>Returns the user refresh token if exists, and null otherwise.</returns>
    Task<FlashUserToken?> GetAsync(string refreshToken);

    /// <summary>
    /// Creates a new record or updates the existing token record for <paramref name="login"/>.
    /// </summary>
    /// <param name="login">The user login.</param>
    /// <param name="token">New token value.</param>
    /// <param name="tokenExpiration">The new token expiration DateTime.</param>
    /// <returns>The token record object.</returns>
    Task<FlashUserToken?> CreateOrReplaceAsync(string login, string token, DateTimeOffset tokenExpiration);

    /// <summary>
    /// Revoke the user token by removing the record from the database.
    /// </summary>
    /// <param name="login">The user login.</param>
    Task RevokeAsync(string? login);
}
