namespace Flash.Storages.Entities.Services.Interfaces;

/// <summary>
/// Database Configurator interface to apply initial configurations to the database, based on settings configured in the yaml file.
/// </summary>
public interface IDatabaseConfigurator
{
    /// <summary>
    /// Applies the configurations to the database.
    /// </summary>
    Task ConfigureAsync();
}
