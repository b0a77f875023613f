/*
 * Immutable pairing of a file's path with the path it takes as an entry inside the package zip.
 * The file path rejects null, empty and whitespace, while the entry path rejects only null and
 * empty, so a whitespace entry path is accepted.
 */
using System;

namespace Flash.Features.Business.SupportPackages.Core.Service.Generator
{
    internal sealed class SupportPackageFile
    {
        public SupportPackageFile(string filePath, string zipEntryPath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("Cannot be null or whitespace.", nameof(filePath));
            }

            if (string.IsNullOrEmpty(zipEntryPath))
            {
                throw new ArgumentException("Cannot be null or empty.", nameof(zipEntryPath));
            }

            FilePath = filePath;
            ZipEntryPath = zipEntryPath;
        }

        public string FilePath { get; }

        public string ZipEntryPath { get; }

        public override string ToString()
        {
            return FilePath;
        }
    }
}
