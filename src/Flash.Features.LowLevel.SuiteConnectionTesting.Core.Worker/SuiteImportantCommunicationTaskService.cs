/*
 * Performs the suite communication jobs the connection worker runs on reconnect or repair. Time
 * sync is passed straight to the time synchronization helper. Registration and labware download
 * each get a synchronization task of their activity type from the repository bridge, convert it to
 * a task parameter, and have the activity synchronizer process it at once. Plate experiment
 * clean-up tasks are created on request and can optionally be processed immediately as well.
 */
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;
using Flash.DataModel.Database.Enums;
using Flash.Feature.LowLevel.SuiteSynchronization.Core.Worker;
using Flash.Features.LowLevel.TimeSynchronization.Abstractions;
using Flash.Storages.Entities.Bridges;
using Flash.Storages.Entities.Repositories.Interfaces;
using Flash.Storages.Entities.Services.Interfaces;

namespace Flash.Features.LowLevel.SuiteConnectionTesting.Core.Worker;

internal class SuiteImportantCommunicationTaskService : ISuiteImportantCommunicationTaskService
{
    private readonly IRepositoryBridge _repositoryBridge;
    private readonly IActivitySynchronizer _activitySynchronizer;
    private readonly ITimeSynchronizationHelper _timeSynchronization;
    private readonly IFlashDataModelConverter _flashDataModelConverter;
    private readonly IFlashPlateManagementService _flashPlateManagementService;
    private readonly ISynchronizationTaskRepository _synchronizationTaskRepository;

    public SuiteImportantCommunicationTaskService(IRepositoryBridge repositoryBridge,
                                                  IActivitySynchronizer activitySynchronizer,
                                                  ITimeSynchronizationHelper timeSynchronization,
                                                  IFlashDataModelConverter flashDataModelConverter,
                                                  IFlashPlateManagementService flashPlateManagementService,
                                                  ISynchronizationTaskRepository synchronizationTaskRepository)
    {
        _repositoryBridge = repositoryBridge;
        _timeSynchronization = timeSynchronization;
        _activitySynchronizer = activitySynchronizer;
        _flashDataModelConverter = flashDataModelConverter;
        _flashPlateManagementService = flashPlateManagementService;
        _synchronizationTaskRepository = synchronizationTaskRepository;
    }

    /// <summary>
    /// A synchronous pass-through. The caller's scope and cancellation handling surround it.
    /// </summary>
    public void SynchronizeTimeWithSuiteHost()
    {
        _timeSynchronization.SynchronizeTimeWithSuite();
    }

    public async Task RegisterInstrumentAsync()
    {
        // Registration goes through a synchronization task from the repository bridge rather than
        // a direct call. Labware below follows the same pattern with a different activity value.
        var registerToSuiteTask = 
            await _repositoryBridge.AssureOneSynchronizationTaskInRepository(SynchronizationActivityEnum.RegisterToSuite);
        await _activitySynchronizer.ProcessTaskImmediatelyAsync(_flashDataModelConverter.ConvertSynchronizationTaskToIFlashTaskParam(registerToSuiteTask));
    }

    public async Task SynchronizeLabwareFilesAsync()
    {
        var getLabwareFilesTask = 
            await _repositoryBridge.AssureOneSynchronizationTaskInRepository(SynchronizationActivityEnum.GetLabwareFiles);
        await _activitySynchronizer.ProcessTaskImmediatelyAsync(_flashDataModelConverter.ConvertSynchronizationTaskToIFlashTaskParam(getLabwareFilesTask));
    }

    /// <summary>
    /// The clean-up tasks are always created. When trySendToSuiteImmediately is false they are only
    /// stored.
    /// </summary>
    public async Task CreateMissingPlateExperimentSynchronizationTaskAsync(bool trySendToSuiteImmediately)
    {
        var plateExperimentsCleanUpTaskIds = await _flashPlateManagementService.CreatePlateExperimentCleanUpSynchronizationTasksAsync();
        
        if (trySendToSuiteImmediately)
        {
            var cleanSyncTasks = 
                await _synchronizationTaskRepository.GetSynchronizationTasksByIdAsync(plateExperimentsCleanUpTaskIds);
            // The tasks are processed one after another. An exception from one stops the rest, and
            // if the lookup returns no tasks nothing is sent.
            foreach (var cleanUpSyncTask in cleanSyncTasks)
            {
                await _activitySynchronizer.
                    ProcessTaskImmediatelyAsync(_flashDataModelConverter.ConvertSynchronizationTaskToIFlashTaskParam(cleanUpSyncTask));
            }
        }
    }
}
