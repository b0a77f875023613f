/*
 * Wraps an image waiting for upload, identified by plate barcode, uuid, run step and well
 * position, with lazy access to its data. A path to a file opens that file on first read. A path
 * to a directory zips its PNG images into memory on first read. Any other path leaves FileData
 * null. TryParse builds one from a CreateImageToUpload task, and Dispose closes the stream only if
 * it was ever opened.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Flash.DataModel.Database.Enums;
using Flash.DataModel.Database.Interface;
using Flash.DataModel.Suite;
using Flash.Storages.Entities.Models;

namespace Flash.Storages.Entities.LegacyModel;

public sealed class FlashImageToUpload : FlashTaskParamBase, IFlashImageToUpload
{
    private readonly string _barcode;

    /// <summary>
    /// Keeps the creation date as the given string and does not check the path; a null or missing
    /// path leaves FileData null.
    /// </summary>
    public FlashImageToUpload(string barcode, string uuid, int runStep, int position, string canonicalPath,
        string createdDate, int counter) : base(uuid, runStep, counter)
    {
        Position = position;
        CanonicalPath = canonicalPath;
        CreatedDate = createdDate;
        FileData = null;
        _barcode = barcode;

        if (File.Exists(canonicalPath))
        {
            FileData = new Lazy<Stream>(
                () => new FileStream(canonicalPath, FileMode.Open, FileAccess.ReadWrite));
        }
        else if (Directory.Exists(canonicalPath))
        {
            FileData = new Lazy<Stream>(() =>
                CompressDirectoryWithImagesToStream(canonicalPath));
        }
    }

    /// <summary>
    /// Rejects a null or empty path up front and passes the optional creation date to the base,
    /// leaving CreatedDate unset.
    /// </summary>
    public FlashImageToUpload(string barcode, string uuid, int runStep, int position,
        string canonicalPath, int counter, DateTime? creationDate = default) : base(uuid, runStep, counter, creationDate)
    {
        if (string.IsNullOrEmpty(canonicalPath))
        {
            throw new ArgumentNullException(nameof(canonicalPath));
        }

        Position = position;
        CanonicalPath = canonicalPath;
        FileData = null;
        _barcode = barcode;

        if (File.Exists(canonicalPath))
        {
            FileData = new Lazy<Stream>(
                () => new FileStream(canonicalPath, FileMode.Open, FileAccess.ReadWrite));
        }
        else if (Directory.Exists(canonicalPath))
        {
            FileData = new Lazy<Stream>(() => CompressDirectoryWithImagesToStream(canonicalPath));
        }
    }

    public int Position { get; init; }

    public int TotalWell { get; set; }

    public Lazy<Stream> FileData { get; }

    public string CanonicalPath { get; set; }
    public string CreatedDate { get; set; }

    public override string ToString()
    {
        return CanonicalPath;
    }

    /// <summary>
    /// Checking IsValueCreated avoids opening the file or building the zip just to close it.
    /// </summary>
    public void Dispose()
    {
        if (FileData?.IsValueCreated ?? false)
            FileData.Value.Close();
    }

    public new string GetBarcode() => _barcode;

    /// <summary>
    /// Returns false for a null input or another activity. Parameter4 must hold an integer position
    /// or this throws instead of returning false. FlashPlate must be present, since its barcode and
    /// uuid are read without null checks.
    /// </summary>
    public new static bool TryParse(SynchronizationTask input, ref IFlashTaskParam output)
    {
        if (input is not
            { SynchronizationActivity: SynchronizationActivityEnum.CreateImageToUpload })
            return false;

        var validRunStepId = int.TryParse(input.Parameter4, out var position);
        if (!validRunStepId) throw new ArgumentException("Fail to parse RunStepId/Position info");

        output = new FlashImageToUpload(input.FlashPlate.PlateBarcode,
            input.FlashPlate.PlateUuid, input.RunStepId, position, input.Path, input.Counter,
            input.CreatedDate.DateTime);
        output.SetId(input.Id);

        return true;
    }

    /// <summary>
    /// Zips the files with the ".png" extension from the "dirPath" directory
    /// into a stream positioned at its start.
    /// </summary>
    /// <param name="dirPath"></param>
    /// <returns></returns>
    private static Stream CompressDirectoryWithImagesToStream(string dirPath)
    {
        var ms = new MemoryStream();
        // leaveOpen is true, so disposing the archive writes the zip directory into the
        // MemoryStream without closing it.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            var recordingInfo = new DirectoryInfo(dirPath);
            // The name filter matches ".png" in any letter case; subdirectories are not searched.
            var files = recordingInfo.GetFiles("*.*")
                .Where(x => x.Name.EndsWith(".png", StringComparison.InvariantCultureIgnoreCase));
            foreach (var file in files)
            {
                // FullName is already absolute, so Path.Combine returns it as is.
                var filePath = Path.Combine(dirPath, file.FullName);
                zip.CreateEntryFromFile(filePath, file.Name, CompressionLevel.Optimal);
            }
        }

        // Rewinds so a reader starts at the first zip byte.
        ms.Seek(0, SeekOrigin.Begin);
        return ms;
    }
}
