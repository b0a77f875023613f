/*
 * Exposes the free space, in bytes, of the instrument's drive.
 */
namespace Flash.Features.Business.ResourcesAvailability.Abstractions
{
    public interface IInstrumentDiskSpaceService
    {
        long FreeSpaceInBytes { get; }
    }
}
