using Flash.Storages.Entities.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading.Tasks;
using Talbetra.Flash.Common.Logger;

namespace Flash.Storages.Entities.Services
{
    /// <summary>
    /// Runs a one-off checkpoint against the database that the injected context is connected to.
    /// </summary>
    internal class DatabaseConfigurator : IDatabaseConfigurator
    {
        private readonly FlashDbContext _dbContext;
        private readonly ICSWLogger _logger;

        public DatabaseConfigurator(FlashDbContext dbContext, ICSWLogger logger)
        {
            _dbContext = dbContext;
            _logger = logger;
        }

        public async Task ConfigureAsync()
        {
            try
            {
                // Setup the write-ahead logging.
                // Truncate the WAL file after a checkpoint operation and wait until all frames are copied to the database file.
                await _dbContext.Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(TRUNCATE);");
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so the caller never sees a failure here and
                // the run continues without the WAL trim.
                _logger.LogError("Unable to configure write-ahead logging trimming. Ignoring an error and continuing normal run.", ex);
            }
        }
    }
}
