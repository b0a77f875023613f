using Flash.DataModel.Database.Interface;
using Flash.DataModel.Suite;
using Flash.Storages.Entities.Models;

namespace Flash.Storages.Entities.Services.Interfaces;

/// <summary>
/// Service to convert between entities from Flash.Storages.Entities to Flash.DataModel entities.
/// </summary>
public interface IFlashDataModelConverter
{
    /// <summary>
    /// Converts a SynchronizationTask from Flash.Storages.Entities to a IFlashTaskParam from Flash.DataModel.
    /// </summary>
    IFlashTaskParam ConvertSynchronizationTaskToIFlashTaskParam(SynchronizationTask synchronizationTask);

    /// <summary>
    /// Converts an IEnumerable of SynchronizationTask from Flash.Storages.Entities to a List of IFlashTaskParam from Flash.DataModel.
    /// </summary>
    IReadOnlyList<IFlashTaskParam> ConvertSynchronizationTasksToIFlashTasksParam(IEnumerable<SynchronizationTask> source);

    /// <summary>
    /// Converts an IEnumerable of SynchronizationTask from Flash.Storages.Entities to a List of ISynchronizationQuery from Flash.DataModel.
    /// </summary>
    IReadOnlyList<ISynchronizationQuery> ConvertSynchronizationTasksToISynchronizationQuery(IEnumerable<SynchronizationTask> source);
}
