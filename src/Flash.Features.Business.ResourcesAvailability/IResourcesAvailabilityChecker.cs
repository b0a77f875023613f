namespace Flash.Features.Business.ResourcesAvailability.Abstractions
{
    /// <summary>
    /// Whether the instrument has the resources a plate run takes.
    /// </summary>
    public interface IResourcesAvailabilityChecker
    {
        bool HasFreeDiskSpaceToRunAllPlates();
    }
}
