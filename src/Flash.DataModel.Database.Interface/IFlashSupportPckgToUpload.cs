using System;
using System.IO;

namespace Flash.DataModel.Database.Interface
{
    /// <summary>
    /// Interface for Data Access Layer Support Package Contract
    /// </summary>
    public interface IFlashSupportPckgToUpload : IDisposable
    {
        /// <summary>
        /// From date measurement to consider
        /// </summary>
        DateTime FromDate { get; set; }

        /// <summary>
        /// To date measurement to consider
        /// </summary>
        DateTime ToDate { get; set; }

        /// <summary>
        /// Support package file stream
        /// </summary>
        Stream FileData { get; set; }

        /// <summary>
        /// Path where the eventual support package has to be saved.
        /// </summary>
        string CanonicalPath { get; set; }

        /// <summary>
        /// Support package name
        /// </summary>
        string FileName { get; set; }

        /// <summary>
        /// Compute SHA1 support package file
        /// </summary>
        string GetSHA1ChecksumData();
    }
}
