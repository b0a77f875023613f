/*
 * Stores refresh tokens keyed by login, one row per login, and looks them up by token value.
 * Replacing a token overwrites the row, so the earlier refresh token is no longer found by
 * GetAsync. Revoking deletes the row.
 */
namespace Flash.Storages.Entities.Repositories
{
    using System;
    using System.Threading.Tasks;
    using Flash.Storages.Entities.Models;
    using Flash.Storages.Entities.Repositories.Interfaces;
    using Microsoft.EntityFrameworkCore;

    public class FlashUserTokensRepository : IFlashUserTokensRepository
    {
        private readonly FlashDbContext _dbContext;

        public FlashUserTokensRepository(FlashDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public Task<FlashUserToken?> GetAsync(string refreshToken)
        {
            // Returns null when no row holds this exact token value.
            return _dbContext.FlashUserTokens.FirstOrDefaultAsync(x => x.RefreshToken == refreshToken);
        }

        /// <summary>
        /// Keeps one token per login: a new token replaces the previous one.
        /// </summary>
        public async Task<FlashUserToken?> CreateOrReplaceAsync(string login, string token, DateTimeOffset tokenExpiration)
        {
            // Login is the key. A new row is added only when none exists, and the save then either
            // inserts it or updates the existing one.
            FlashUserToken userToken = await _dbContext.FlashUserTokens.FindAsync(login);
            if (userToken == null)
            {
                userToken = new FlashUserToken { Login = login };
                await _dbContext.FlashUserTokens.AddAsync(userToken);
            }

            userToken.RefreshToken = token;
            userToken.TokenExpiration = tokenExpiration;
            await _dbContext.SaveChangesAsync();
            return userToken;
        }

        public async Task RevokeAsync(string? login)
        {
            FlashUserToken userToken = await _dbContext.FlashUserTokens.FindAsync(login);
            // Revoking a login that has no token row does nothing and saves nothing.
            if (userToken != null)
            {
                _dbContext.FlashUserTokens.Remove(userToken);
                await _dbContext.SaveChangesAsync();
            }
        }
    }
}
