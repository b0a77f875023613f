namespace Flash.Features.Business.TemporaryDataCleaners.Abstractions
{
    /// <summary>
    /// Removes, while started, the data the instrument keeps only for a while.
    /// </summary>
    public interface ITemporaryDataCleanerWorker
    {
        void StartWorker();

        void StopWorker();
    }
}
