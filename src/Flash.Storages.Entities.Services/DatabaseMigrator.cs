/*
 * Brings the database schema up to date by creating the Config/Database folder and then applying
 * pending migrations through the injected context.
 */
using Flash.Storages.Entities.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.Threading.Tasks;

namespace Flash.Storages.Entities.Services
{
    public class DatabaseMigrator : IDatabaseMigrator
    {
        private readonly FlashDbContext _dbContext;

        public DatabaseMigrator(FlashDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <inheritdoc />
        public async Task MigrateAsync()
        {
            // Relative to the working directory; does nothing if the folder already exists.
            Directory.CreateDirectory("Config/Database");
            await _dbContext.Database.MigrateAsync();
        }
    }
}
