using System.IO;

namespace Flash.Common.Services.RemovableDisk.Abstractions
{
    /// <summary>
    /// The removable disk (USB drive) the instrument exports to and reads updates from.
    /// </summary>
    public interface IRemovableDiskService
    {
        /// <summary>
        /// The drive, or null when no removable disk is present.
        /// </summary>
        DriveInfo GetPrimaryRemovableDisk();

        bool IsRemovableDiskPresent();

        long GetPrimaryRemovableFreeDiskSpace();

        string GetPrimaryRemovableDiskRootDirectory();

        /// <summary>
        /// Flushes what was written to the disk, so that it can be pulled out.
        /// </summary>
        void SafelySyncDisk();
    }
}
