using Flash.Storages.Entities.Models;

namespace Flash.Storages.Entities.Repositories.Interfaces;

/// <summary>
/// Represents the operations on FlashPlate rows. Both lookups return a nullable row id, so callers
/// must handle a null id before using it as a key.
/// </summary>
public interface IFlashPlateRepository
{
    /// <summary>
    /// Create a new FlashPlate instance and save it in the database.
    /// </summary>
    /// <param name="flashPlate">FlashPlate object to create.</param>
    Task<int> CreateFlashPlate(FlashPlate flashPlate);

    /// <summary>
    /// Gets the id of the row for the provided PlateId.
    /// </summary>
    /// <param name="plateUuid">The uuid of the plate.</param>
    Task<int?> GetFlashPlateId(string plateUuid);

    /// <summary>
    /// Gets the id of the row for the provided PlateId and Barcode, for loaded plates only.
    /// </summary>
    /// <param name="plateUuid">The uuid of the plate.</param>
    /// <param name="plateBarcode">The barcode of the plate.</param>
    Task<int?> GetLoadedFlashPlateId(string plateUuid, string plateBarcode);
}
