/*
 * Keeps labware definition JSON files in two directories: a built-in one that is only read, and an
 * external one whose top-level files are all swapped out on each replace. Listing and replacing
 * share one lock, so a listing never reflects a replace half done; a missing directory simply
 * yields no entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Flash.Connectors.SuiteConnector.Abstractions.Api.LabwareFiles;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.LabwareFiles.Core.FilesManager
{
    internal sealed class LabwareFilesManager : ILabwareFilesManager
    {
        private readonly ICSWLogger _logger;
        private readonly string _builtInDirPath;
        private readonly string _externalsDirPath;
        private readonly object _sync = new object();

        public LabwareFilesManager(string builtInDirPath, string externalsDirPath, ICSWLogger logger)
        {
            // Resolved once against the current working directory, so paths listed by GetFiles are
            // absolute and the containment check in CreateExternalFile compares like with like.
            _builtInDirPath = Path.GetFullPath(builtInDirPath);
            _externalsDirPath = Path.GetFullPath(externalsDirPath);
            _logger = logger;
        }

        public IReadOnlyList<LabwareFilePath> GetFiles()
        {
            lock (_sync)
            {
                IEnumerable<LabwareFilePath> builtIn = GetBuiltInFiles().Select(x => new LabwareFilePath(x, false));
                IEnumerable<LabwareFilePath> externals = GetExternalFiles().Select(x => new LabwareFilePath(x, true));

                // ToList runs the deferred Select queries while the lock is still held; returning
                // the lazy sequence would read the directories outside it.
                return builtIn.Concat(externals).ToList();
            }
        }

        public void ReplaceExternalFiles(IEnumerable<ILabwareFileData> files)
        {
            lock (_sync)
            {
                _logger.LogInfo("Saving labware files to disk...");

                // Old files go first; if a later write throws, the exception propagates and the
                // deleted files are not restored.
                DeleteExternalFiles();

                foreach (ILabwareFileData file in files)
                {
                    CreateExternalFile(file);
                }
            }
        }

        private void CreateExternalFile(ILabwareFileData file)
        {
            Directory.CreateDirectory(_externalsDirPath);

            string filePath = Path.GetFullPath(Path.Combine(_externalsDirPath, file.FileName));
            string dirPrefix = Path.TrimEndingDirectorySeparator(_externalsDirPath) + Path.DirectorySeparatorChar;
            // Rejects names that resolve outside the directory, e.g. "..\x.json" under C:\ext
            // becomes C:\x.json, which lacks the prefix C:\ext\; the added trailing separator also
            // stops a sibling such as C:\ext2 from passing.
            if (!filePath.StartsWith(dirPrefix, StringComparison.Ordinal))
            {
                _logger.LogError($"Skipping labware file with invalid name: {file.FileName}");
                return;
            }

            _logger.LogInfo($"Creating file: {filePath}");

            // append: false overwrites, so when two inputs share a name the last one wins.
            using var writer = new StreamWriter(filePath, append: false);
            writer.Write(file.FileContent);
            writer.Flush();
        }

        private void DeleteExternalFiles()
        {
            if (!Directory.Exists(_externalsDirPath))
            {
                return; // nothing to do here
            }

            _logger.LogInfo($"Deleting files from directory: {_externalsDirPath} started.");

            // Only top-level files are deleted; subdirectories and their contents stay.
            var files = Directory.GetFiles(_externalsDirPath);
            foreach (string file in files)
            {
                File.Delete(file);
            }

            _logger.LogInfo($"Deleting files from directory: {_externalsDirPath} done.");
        }

        private IReadOnlyList<string> GetBuiltInFiles()
        {
            return Directory.Exists(_builtInDirPath)
                ? Directory.GetFiles(_builtInDirPath)
                : Array.Empty<string>();
        }

        private IReadOnlyList<string> GetExternalFiles()
        {
            return Directory.Exists(_externalsDirPath)
                ? Directory.GetFiles(_externalsDirPath)
                : Array.Empty<string>();
        }
    }
}
