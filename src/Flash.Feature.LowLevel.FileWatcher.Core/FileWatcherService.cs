/*
 * Returns the cache's configuration directory as an absolute path, resolved against the working
 * directory when relative.
 */
using System.IO;
using Flash.Feature.LowLevel.FileWatcher.Abstractions;
using Flash.Storages.Cache.Core;

namespace Flash.Feature.LowLevel.FileWatcher.Core
{
    public class FileWatcherService : IFileWatcherService
    {
        public string GetConfigPath() => Path.GetFullPath(CacheService.CONFIG_DIRECTORY);
    }
}
