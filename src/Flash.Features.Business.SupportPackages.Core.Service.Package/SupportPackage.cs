/*
 * Immutable description of one support package: its name, the directories to collect and the
 * commands whose output becomes entries. The name must hold non-whitespace text, and both
 * collections must be non-null, though either may be empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flash.Features.Business.SupportPackages.Core.Service.Package
{
    internal sealed class SupportPackage
    {
        public SupportPackage(
            string packageName, 
            IReadOnlyCollection<SupportPackageDirectory> directories, 
            IReadOnlyCollection<SupportPackageCmdExecutable> cmdExecutables)
        {
            if (string.IsNullOrWhiteSpace(packageName))
            {
                throw new ArgumentException("Cannot be null or whitespace.", nameof(packageName));
            }

            PackageName = packageName;

            Directories = directories ?? throw new ArgumentNullException(nameof(directories));
            CmdExecutables = cmdExecutables ?? throw new ArgumentNullException(nameof(cmdExecutables));
        }

        public IReadOnlyCollection<SupportPackageCmdExecutable> CmdExecutables { get; }

        public IReadOnlyCollection<SupportPackageDirectory> Directories { get; }

        public string PackageName { get; }

        /// <summary>
        /// True when every logs directory has no files. All over an empty sequence is true, so a
        /// package with no logs directories at all also counts as empty.
        /// </summary>
        public bool LogsDirectoriesAreEmpty => Directories.Where(x => x.IsLogsDirectory).All(x => x.DirectoryIsEmpty);

        public override string ToString()
        {
            // Command outputs are counted by distinct entry name, so several commands sharing one
            // entry count once.
            return $"{PackageName} preparation summary: {Directories.Count} directories, {CmdExecutables.GroupBy(f => f.EntryName).Count()} -info.txt files.";
        }
    }
}
