/*
 * Keeps one attempts row per login and saves after each change through the shared context. Every
 * operation goes through GetOrCreate first, so an unknown login gets a fresh row with zero
 * attempts and no lock before it is changed.
 */
namespace Flash.Storages.Entities.Repositories
{
    using System;
    using Flash.Storages.Entities.Models;
    using Flash.Storages.Entities.Repositories.Interfaces;

    public class FlashUserLoginAttemptsRepository : IFlashUserLoginAttemptsRepository
    {
        private readonly FlashDbContext _dbContext;

        public FlashUserLoginAttemptsRepository(FlashDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public FlashUserLoginAttempts GetOrCreate(string login)
        {
            // Find looks up the row by primary key and checks entities the context already tracks
            // first.
            FlashUserLoginAttempts attempts = _dbContext.FlashUserLoginAttempts.Find(login);
            if (attempts == null)
            {
                attempts = new FlashUserLoginAttempts { Login = login };
                _dbContext.FlashUserLoginAttempts.Add(attempts);
                _dbContext.SaveChanges();
            }

            return attempts;
        }

        public FlashUserLoginAttempts Increment(string login)
        {
            FlashUserLoginAttempts attempts = GetOrCreate(login);
            // The returned row holds the new count. For example, the first attempt of a new login
            // returns 1, after two saves: the new row with 0, then the increment.
            attempts.Attempts++;
            _dbContext.SaveChanges();
            return attempts;
        }

        /// <summary>
        /// Clears the attempts and the lock.
        /// </summary>
        public void Reset(string login)
        {
            FlashUserLoginAttempts attempts = GetOrCreate(login);
            attempts.Attempts = 0;
            attempts.LockUntil = null;
            _dbContext.SaveChanges();
        }

        public void SetLockUntil(string login, DateTimeOffset lockUntil)
        {
            FlashUserLoginAttempts attempts = GetOrCreate(login);
            attempts.LockUntil = lockUntil;
            _dbContext.SaveChanges();
        }
    }
}
