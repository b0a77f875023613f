using Flash.Storages.Entities.Models;

namespace Flash.Storages.Entities.Repositories.Interfaces;

/// <summary>
/// Represents the operation available on User login failed attempts information stored on the database.
/// </summary>
public interface IFlashUserLoginAttemptsRepository
{
    /// <summary>
    /// Gets the existing or creates a new record for <paramref name="login"/>.
    /// </summary>
    FlashUserLoginAttempts GetOrCreate(string login);

    /// <summary>
    /// Increments the login attempts for <paramref name="login"/>.
    /// </summary>
    FlashUserLoginAttempts Increment(string login);

    /// <summary>
    /// Resets the login attempts for <paramref name="login"/>.
    /// </summary>
    void Reset(string login);

    /// <summary>
    /// Sets the <paramref name="lockUntil"/> time for <paramref name="login"/>.
    /// </summary>
    void SetLockUntil(string login, DateTimeOffset lockUntil);
}
