/*
 * Describes one directory to collect into a support package: the entry name it maps to, a flag
 * marking it as a logs directory, and the files found for it.
 */
using Flash.Features.Business.SupportPackages.Core.Service.Generator;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flash.Features.Business.SupportPackages.Core.Service.Package
{
    internal sealed class SupportPackageDirectory
    {
        public SupportPackageDirectory(string directoryName, string entryName, bool isLogsDirectory,
            IEnumerable<SupportPackageFile> files)
        {
            if (files is null)
            {
                throw new ArgumentNullException(nameof(files));
            }

            DirectoryName = directoryName ?? throw new ArgumentNullException(nameof(directoryName));
            IsLogsDirectory = isLogsDirectory;
            EntryName = entryName;
            // ToList copies the incoming sequence once, so later changes to the source don't alter
            // Files, and DirectoryIsEmpty reflects the count at construction.
            Files = files.ToList();
        }
        
        public bool IsLogsDirectory { get; }

        public IReadOnlyList<SupportPackageFile> Files { get; }

        public string DirectoryName { get; }

        public string EntryName { get; }
        
        public bool DirectoryIsEmpty => Files.Count == 0;


        public override string ToString()
        {
            return $"{DirectoryName} ({Files.Count})";
        }
    }
}
