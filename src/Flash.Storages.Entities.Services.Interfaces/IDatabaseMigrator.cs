namespace Flash.Storages.Entities.Services.Interfaces;

/// <summary>
/// Database Migrator interface to apply migrations to the database if a new migration is available.
/// </summary>
public interface IDatabaseMigrator
{
    /// <summary>
    /// Applies the migrations to the database if a new migration is available.
    /// </summary>
    Task MigrateAsync();
}
