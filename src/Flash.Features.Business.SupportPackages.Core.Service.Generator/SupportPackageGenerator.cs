/*
 * Fills a new zip at the target path, files first and command groups after, checking the
 * cancellation token before each file and each group. Unreadable files are logged and listed in
 * the result instead of failing the run; on cancellation the zip is deleted and the result reports
 * canceled, not success.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Flash.Features.Business.SupportPackages.Abstractions;
using Flash.Features.Business.SupportPackages.Core.Journal;
using Flash.Features.Business.SupportPackages.Core.Obfuscation;
using Flash.Features.Business.SupportPackages.Core.Obfuscation.Provider;
using Flash.Features.Business.SupportPackages.Core.Service.Package;
using Flash.Utils.Processes;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.SupportPackages.Core.Service.Generator
{
    /// <summary>
    /// Writes a support package as a zip: each file under its entry (obfuscated where the provider says so; a file
    /// that cannot be read is skipped), and the outputs of the commands of one entry name in "&lt;name&gt;-info.txt",
    /// each under its header, journal timestamps corrected. A command that cannot be run (no journalctl on the
    /// machine) leaves that reason in its place.
    /// </summary>
    internal sealed class SupportPackageGenerator : ISupportPackageGenerator
    {
        private readonly IFileObfuscatorProvider _fileObfuscatorProvider;
        private readonly IJournalLogConverter _journalLogConverter;
        private readonly ICSWLogger _logger;

        public SupportPackageGenerator(IFileObfuscatorProvider fileObfuscatorProvider, IJournalLogConverter journalLogConverter, ICSWLogger logger)
        {
            _fileObfuscatorProvider = fileObfuscatorProvider;
            _journalLogConverter = journalLogConverter;
            _logger = logger;
        }

        public SupportPackageGenerationResult Generate(SupportPackage supportPackage, string targetZipFilePath, CancellationToken cancellationToken)
        {
            _logger.LogInfo(supportPackage.ToString());
            var skippedFiles = new List<string>();
            // ZipFile.Open in Create mode needs the path to be free, so an earlier zip is removed
            // first; a missing file is no error here.
            File.Delete(targetZipFilePath);
            using (ZipArchive zip = ZipFile.Open(targetZipFilePath, ZipArchiveMode.Create))
            {
                // Files of all directories are flattened in order; a cancel stops before the next
                // file, leaving a partial zip that is deleted below.
                foreach (SupportPackageFile file in supportPackage.Directories.SelectMany(x => x.Files))
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    AddFile(zip, file, skippedFiles);
                }

                // Commands sharing an entry name go into one file in their original order; entry
                // name Logs gives Logs-info.txt.
                foreach (IGrouping<string, SupportPackageCmdExecutable> entry in supportPackage.CmdExecutables.GroupBy(x => x.EntryName))
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // Disposing the writer closes this entry per group; a zip in Create mode
                    // accepts no new entry while one is still open.
                    using var writer = new StreamWriter(zip.CreateEntry($"{entry.Key}-info.txt").Open());
                    foreach (SupportPackageCmdExecutable command in entry)
                    {
                        WriteCommandOutput(writer, command, cancellationToken);
                    }
                }
            }

            // Checked after the using block so the archive is closed before deletion; a cancel
            // during the last command still yields a canceled result.
            if (cancellationToken.IsCancellationRequested)
            {
                File.Delete(targetZipFilePath);
                return new SupportPackageGenerationResult(targetZipFilePath, supportPackage.PackageName, false, true,
                    supportPackage.LogsDirectoriesAreEmpty, skippedFiles);
            }

            return new SupportPackageGenerationResult(targetZipFilePath, supportPackage.PackageName, true, false,
                supportPackage.LogsDirectoriesAreEmpty, skippedFiles);
        }

        private void AddFile(ZipArchive zip, SupportPackageFile file, List<string> skippedFiles)
        {
            try
            {
                IFileObfuscator obfuscator = _fileObfuscatorProvider.GetFileObfuscator(file.FilePath);
                // Opening the source before creating the entry means an unopenable file leaves no
                // entry; the sharing flags let files still held by writers be read.
                using var source = new FileStream(file.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using Stream target = zip.CreateEntry(file.ZipEntryPath).Open();
                if (obfuscator == null)
                {
                    source.CopyTo(target);
                    return;
                }

                // Masked files go through text: the whole content is read, masked and written back
                // as one string.
                using var reader = new StreamReader(source);
                using var writer = new StreamWriter(target);
                writer.Write(obfuscator.Obfuscate(reader.ReadToEnd()));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors skip a file, recorded by its source path; any other
                // exception ends generation.
                _logger.LogWarn($"File {file} not added to the support package: {e.Message}");
                skippedFiles.Add(file.FilePath);
            }
        }

        private void WriteCommandOutput(StreamWriter writer, SupportPackageCmdExecutable command, CancellationToken cancellationToken)
        {
            // The header line is written first, even when the command then cannot run.
            writer.WriteLine(command.ToString());
            try
            {
                // Each output line passes through the journal converter together with the
                // command's arguments; the token reaches the process reader.
                ProcessOutput.ReadLines(command.Command, command.Arguments,
                    line => writer.WriteLine(_journalLogConverter.ModifyTimestampFormat(command.Arguments, line)), cancellationToken);
            }
            catch (Win32Exception e)
            {
                // The reason goes both to the log and into the entry in place of output, so the
                // package still completes.
                _logger.LogWarn($"Support package: {command.Command} could not be run: {e.Message}");
                writer.WriteLine($"{command.Command} could not be run: {e.Message}");
            }
        }
    }
}
