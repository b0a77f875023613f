using System.IO;
using Flash.Features.Business.ResourcesAvailability.Abstractions;

namespace Flash.Features.Business.ResourcesAvailability.Core
{
    /// <summary>
    /// Free space of the drive the instrument writes its logs and data to (its working directory).
    /// </summary>
    public class InstrumentDiskSpaceService : IInstrumentDiskSpaceService
    {
        public long FreeSpaceInBytes => new DriveInfo(Path.GetFullPath(Directory.GetCurrentDirectory())).AvailableFreeSpace;
    }
}
