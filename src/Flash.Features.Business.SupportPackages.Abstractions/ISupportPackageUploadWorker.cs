namespace Flash.Features.Business.SupportPackages.Abstractions
{
    /// <summary>
    /// Queues a support package upload to the Suite at the configured frequency.
    /// </summary>
    public interface ISupportPackageUploadWorker
    {
        void StartWorker();

        void StopWorker();
    }
}
