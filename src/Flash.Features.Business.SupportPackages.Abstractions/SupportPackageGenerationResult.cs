/*
 * Immutable outcome of one support package generation: where the zip was written and its name,
 * whether it succeeded or was canceled, whether the logs directories were empty, and which files
 * were skipped.
 */
using System.Collections.Generic;

namespace Flash.Features.Business.SupportPackages.Abstractions
{
    public sealed class SupportPackageGenerationResult
    {
        public SupportPackageGenerationResult(string packagePath, string packageName, bool isSuccess, bool canceled,
            bool logsDirectoriesAreEmpty, IReadOnlyCollection<string> skippedFiles)
        {
            PackagePath = packagePath;
            PackageName = packageName;
            IsSuccess = isSuccess;
            Canceled = canceled;
            LogsDirectoriesAreEmpty = logsDirectoriesAreEmpty;
            SkippedFiles = skippedFiles;
        }

        public string PackagePath { get; }

        public string PackageName { get; }

        public bool IsSuccess { get; }

        public bool Canceled { get; }

        public bool LogsDirectoriesAreEmpty { get; }

        /// <summary>
        /// Files of the package that could not be read (and are not in the zip).
        /// </summary>
        public IReadOnlyCollection<string> SkippedFiles { get; }

        /// <summary>
        /// True when at least one file was skipped; a null SkippedFiles makes this throw instead of
        /// returning false.
        /// </summary>
        public bool HasSkippedFiles => SkippedFiles.Count > 0;
    }
}
