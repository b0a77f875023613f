using System.Collections.Generic;

namespace Flash.Configuration
{
    /// <summary>
    /// Support package settings (SupportPackageSettings.json): what a package holds, where it goes on the removable
    /// disk, and the scheduled upload to the Suite.
    /// </summary>
    public class SupportPackageConfigJson
    {
        /// <summary>
        /// The folder on the removable disk the packages are exported to.
        /// </summary>
        public string ZipFilePath { get; set; }

        /// <summary>
        /// How long the export waits for the copied package to reach its full size on the removable disk.
        /// </summary>
        public int TimeForPackageSavingInSeconds { get; set; }

        /// <summary>
        /// Scheduled upload: 0 disabled, 1 daily, 2 weekly, 3 monthly.
        /// </summary>
        public int UploadFrequency { get; set; }

        /// <summary>
        /// Seconds between the upload worker's checks.
        /// </summary>
        public int PingFrequency { get; set; }

        /// <summary>
        /// Format of the time range kept with a queued upload.
        /// </summary>
        public string SuiteAdapterDateFormat { get; set; }

        public List<SupportPackageDirectoryConfig> Directories { get; set; } = new();

        public List<SupportPackageCommandConfig> Commands { get; set; } = new();
    }

    /// <summary>
    /// A folder whose files (matching <see cref="SearchPattern"/>, with subfolders) go under <see cref="EntryName"/>
    /// in the zip; of a logs folder only the files written since the package's start.
    /// </summary>
    public class SupportPackageDirectoryConfig
    {
        public string Path { get; set; }

        public string EntryName { get; set; }

        public string SearchPattern { get; set; } = "*";

        public bool IsLogsDirectory { get; set; }
    }

    /// <summary>
    /// A command whose output goes into "&lt;EntryName&gt;-info.txt"; "{since}" and "{until}" in the arguments
    /// stand for the package's time range (UTC, "yyyy-MM-dd HH:mm:ss").
    /// </summary>
    public class SupportPackageCommandConfig
    {
        public string EntryName { get; set; }

        public string Command { get; set; }

        public string Arguments { get; set; }
    }
}
