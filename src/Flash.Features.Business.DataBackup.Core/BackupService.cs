/*
 * Restores the SQLite database from its backup file once, at the caller's request, and logs
 * whether a backup was found.
 */
using System.IO;
using Flash.Features.Business.DataBackup.Abstractions;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Microsoft.Data.Sqlite;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.DataBackup.Core
{
    /// <summary>
    /// The backup of the SQLite database is the file "&lt;database&gt;.backup" beside it. Restoring copies it into the
    /// database through SQLite's backup and removes it, so it is restored once.
    /// </summary>
    public sealed class BackupService : IBackupService
    {
        public const string BackupExtension = ".backup";

        private readonly ICacheService _cacheService;
        private readonly ICSWLogger _logger;

        public BackupService(ICacheService cacheService, ICSWLogger logger)
        {
            _cacheService = cacheService;
            _logger = logger;
        }

        public void Restore()
        {
            var builder = new SqliteConnectionStringBuilder(_cacheService.GetApplicationSettingsConfigJson().SQLiteSettings.ConnectionString);
            // The backup path comes from the connection string's Data Source; for example, Data
            // Source=flash.db gives flash.db.backup.
            string backupPath = builder.DataSource + BackupExtension;
            if (!File.Exists(backupPath))
            {
                _logger.LogInfo("No database backup to restore.");
                return;
            }

            _logger.LogInfo($"Restoring the database from {backupPath}.");
            // Pooling is off for the backup connection, so disposing it closes the file and
            // File.Delete below can remove it.
            using (var backup = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = backupPath, Pooling = false }.ToString()))
            using (var database = new SqliteConnection(builder.ToString()))
            {
                backup.Open();
                database.Open();
                // SQLite's online backup copies the backup file's content over the live database.
                backup.BackupDatabase(database);
            }

            // Runs only after both connections are disposed; if the copy throws, the file is kept
            // and the restore can run again.
            File.Delete(backupPath);
        }
    }
}
