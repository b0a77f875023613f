using Flash.Storages.Entities.Models;

namespace Flash.Storages.Entities.Repositories.Interfaces;

/// <summary>
/// Represents the operations on FlashPlateTask records. GetNextTasksList takes the integer plate
/// row id, which IFlashPlateRepository.GetFlashPlateId returns for a plate uuid.
/// </summary>
public interface IFlashPlateTaskRepository
{
    /// <summary>
    /// Create a new FlashPlateTask and save it in the database.
    /// </summary>
    /// <param name="flashPlateTask">FlashPlateTask object to create.</param>
    Task<int> Create(FlashPlateTask flashPlateTask);

    /// <summary>
    /// Get a list of tasks to be executed on a plate.
    /// </summary>
    /// <param name="flashPlateId">The id of the plate.</param>
    Task<List<FlashPlateTask>> GetNextTasksList(int flashPlateId);

    /// <summary>
    /// Update a FlashPlateTask in the database.
    /// </summary>
    /// <param name="flashPlateTask">FlashPlateTask object to update.</param>
    Task<int> Update(FlashPlateTask flashPlateTask);
}
