using System.Threading.Tasks;

namespace Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;

/// <summary>
/// The synchronization tasks that cannot wait for the queue: run at once when the Suite connects or the program starts.
/// </summary>
public interface ISuiteImportantCommunicationTaskService
{
    void SynchronizeTimeWithSuiteHost();

    Task RegisterInstrumentAsync();

    Task SynchronizeLabwareFilesAsync();

    Task CreateMissingPlateExperimentSynchronizationTaskAsync(bool trySendToSuiteImmediately);
}
