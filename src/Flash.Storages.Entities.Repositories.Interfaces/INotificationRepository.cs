using Flash.Storages.Entities.Models;

namespace Flash.Storages.Entities.Repositories.Interfaces;

/// <summary>
/// Represents the operations available on Notification information stored on the database.
/// </summary>
public interface INotificationRepository
{
    /// <summary>
    /// Creates a Notification entity in the database.
    /// </summary>
    /// <param name="notification">Entity to Create.</param>
    Task<int> Create(Notification notification);
}
