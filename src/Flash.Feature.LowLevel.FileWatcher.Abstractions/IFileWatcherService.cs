namespace Flash.Feature.LowLevel.FileWatcher.Abstractions
{
    public interface IFileWatcherService
    {
        /// <summary>
        /// The full path of the settings folder.
        /// </summary>
        string GetConfigPath();
    }
}
