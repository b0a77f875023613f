using Flash.Storages.Entities.Models;

namespace Flash.Storages.Entities.Repositories.Interfaces;

/// <summary>
/// Represents the operations on FlashPlateTaskHistory records. Only Create is exposed; there are no
/// reads or updates.
/// </summary>
public interface IFlashPlateTaskHistoryRepository
{
    /// <summary>
    /// Create a new FlashPlateTask Objects History and save it in the database.
    /// </summary>
    /// <param name="flashPlateTaskHistory">FlashPlateTaskHistory object to create.</param>
    Task<int> Create(FlashPlateTaskHistory flashPlateTaskHistory);
}
