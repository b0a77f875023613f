/*
 * Treats a configured folder as the removable disk. Each call takes the path from
 * RemovableDiskSettings and resolves it to a full path. Every query first checks that the folder
 * exists. Free space and root name come from a DriveInfo built on that folder. Syncing runs the
 * system's sync command.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Flash.Common.Services.RemovableDisk.Abstractions;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Common.Services.RemovableDisk.Core
{
    /// <summary>
    /// The removable disk is the folder RemovableDiskSettings.json names (read on each call): present when it exists.
    /// </summary>
    public class RemovableDiskService : IRemovableDiskService
    {
        private readonly ICacheService _cacheService;
        private readonly ICSWLogger _logger;

        public RemovableDiskService(ICacheService cacheService, ICSWLogger logger)
        {
            _cacheService = cacheService;
            _logger = logger;
        }

        private string RootDirectory => Path.GetFullPath(_cacheService.GetRemovableDiskSettings().RootDirectory);

        public DriveInfo GetPrimaryRemovableDisk()
        {
            string root = RootDirectory;
            // Returns null instead of throwing when the folder is missing. The next two methods
            // turn that null into 0 and null.
            return Directory.Exists(root) ? new DriveInfo(root) : null;
        }

        public bool IsRemovableDiskPresent()
        {
            return Directory.Exists(RootDirectory);
        }

        public long GetPrimaryRemovableFreeDiskSpace()
        {
            return GetPrimaryRemovableDisk()?.AvailableFreeSpace ?? 0;
        }

        public string GetPrimaryRemovableDiskRootDirectory()
        {
            return GetPrimaryRemovableDisk()?.Name;
        }

        public void SafelySyncDisk()
        {
            try
            {
                using Process process = Process.Start("sync");
                // Blocks until sync exits. If sync cannot be started, a warning is logged and the
                // exception is not rethrown.
                process.WaitForExit();
            }
            catch (Win32Exception e)
            {
                _logger.LogWarn($"Removable disk not synced: {e.Message}");
            }
        }
    }
}
