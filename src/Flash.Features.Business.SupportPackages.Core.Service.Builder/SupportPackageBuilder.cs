/*
 * Turns the cached support package settings into a package description for a time range. Each
 * configured folder yields its matching files from all subfolders, logs folders keeping only files
 * written since the start, and each command gets its {since} and {until} placeholders filled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Flash.Configuration;
using Flash.Features.Business.SupportPackages.Core.Service.Generator;
using Flash.Features.Business.SupportPackages.Core.Service.Package;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;

namespace Flash.Features.Business.SupportPackages.Core.Service.Builder
{
    /// <summary>
    /// Builds a support package from SupportPackageSettings.json: the files of its folders (of a logs folder those
    /// written since the range's start) and its commands, named after the instrument and the range's end.
    /// </summary>
    internal sealed class SupportPackageBuilder : ISupportPackageBuilder
    {
        private const string COMMAND_DATE_FORMAT = "yyyy-MM-dd HH:mm:ss";

        private readonly ICacheService _cacheService;

        public SupportPackageBuilder(ICacheService cacheService)
        {
            _cacheService = cacheService;
        }

        public SupportPackage BuildPackage(SupportPackageBuildOptions buildOptions)
        {
            SupportPackageConfigJson config = _cacheService.GetSupportPackageSettings();
            string serialNumber = _cacheService.GetInstrumentSettingsJson().SerialNumber;
            // Both bounds go to UTC: the logs filter compares UTC write times, and the arguments
            // and zip name use these values.
            DateTime since = buildOptions.Since.ToUniversalTime();
            DateTime until = buildOptions.Until.ToUniversalTime();

            List<SupportPackageDirectory> directories = config.Directories.Select(x => BuildDirectory(x, since)).ToList();
            // Placeholders are filled in invariant culture as 24-hour year-month-day
            // hours:minutes:seconds, independent of the machine's culture.
            List<SupportPackageCmdExecutable> commands = config.Commands
                .Select(x => new SupportPackageCmdExecutable(x.EntryName, x.Command, x.Arguments
                    .Replace("{since}", since.ToString(COMMAND_DATE_FORMAT, CultureInfo.InvariantCulture))
                    .Replace("{until}", until.ToString(COMMAND_DATE_FORMAT, CultureInfo.InvariantCulture))))
                .ToList();

            // The name holds the serial number and the UTC end of the range to the second, so
            // packages differ by end time.
            return new SupportPackage($"SupportPackage_{serialNumber}_{until:yyyyMMdd_HHmmss}.zip", directories, commands);
        }

        private static SupportPackageDirectory BuildDirectory(SupportPackageDirectoryConfig config, DateTime since)
        {
            string path = Path.GetFullPath(config.Path);
            // A configured folder that does not exist yields an empty file list instead of an
            // exception.
            IEnumerable<string> files = Directory.Exists(path)
                ? Directory.EnumerateFiles(path, config.SearchPattern, SearchOption.AllDirectories)
                : Enumerable.Empty<string>();
            if (config.IsLogsDirectory)
            {
                files = files.Where(x => File.GetLastWriteTimeUtc(x) >= since);
            }

            // An entry path is the entry name plus the path relative to the folder with forward
            // slashes: folder C:\data, file C:\data\sub\x.log and entry Data give Data/sub/x.log.
            return new SupportPackageDirectory(path, config.EntryName, config.IsLogsDirectory, files.Select(x =>
                new SupportPackageFile(x, $"{config.EntryName}/{Path.GetRelativePath(path, x).Replace('\\', '/')}")));
        }
    }
}
