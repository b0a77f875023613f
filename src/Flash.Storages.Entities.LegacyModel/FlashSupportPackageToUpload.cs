/*
 * Wraps a support package file for upload: it opens the file read-only at construction, gives its
 * SHA-1 checksum and deletes the file on disposal.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Flash.DataModel.Database.Interface;

namespace Flash.Storages.Entities.LegacyModel;

public class FlashSupportPckgToUpload : IFlashSupportPckgToUpload
{
    public FlashSupportPckgToUpload(DateTime startDate, DateTime endDate, string filePath,
        string fileName)
    {
        FromDate = startDate;
        ToDate = endDate;
        CanonicalPath = filePath;
        FileData = null;
        FileName = fileName;

        // A missing file leaves FileData null.
        if (File.Exists(CanonicalPath))
            FileData = new FileStream(CanonicalPath, FileMode.Open, FileAccess.Read);
    }

    public DateTime FromDate { get; set; }

    public DateTime ToDate { get; set; }
    public Stream FileData { get; set; }
    public string CanonicalPath { get; set; }
    public string FileName { get; set; }

    public void Dispose()
    {
        // The stream is closed before the delete, and the file does not survive disposal.
        FileData?.Close();
        File.Delete(CanonicalPath);
    }

    public string GetSHA1ChecksumData()
    {
        var sha1Maganed = new SHA1Managed();
        // Hashes from the stream's current position to its end and leaves the stream there.
        var checksum = sha1Maganed.ComputeHash(FileData);
        // Gives lowercase hex: bytes AB 01 become "AB-01", then "ab01"; a full SHA-1 gives 40
        // characters.
        return BitConverter.ToString(checksum).Replace("-", string.Empty).ToLower();
    }
}
