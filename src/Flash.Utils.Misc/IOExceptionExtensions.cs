using System.IO;

namespace Flash.Utils.Misc.Extensions
{
    public static class IOExceptionExtensions
    {
        private const int ENOSPC = 28;
        private const int ERROR_HANDLE_DISK_FULL = 0x27;
        private const int ERROR_DISK_FULL = 0x70;

        /// <summary>
        /// The exception says the disk is full (ENOSPC on Linux, whose error number .NET keeps as HResult).
        /// </summary>
        public static bool DiskFull(this IOException exception)
        {
            int code = exception.HResult & 0xFFFF;
            return code == ENOSPC || code == ERROR_HANDLE_DISK_FULL || code == ERROR_DISK_FULL;
        }
    }
}
