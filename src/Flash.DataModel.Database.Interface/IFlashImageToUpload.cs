using Flash.DataModel.Suite;
using System;
using System.IO;

namespace Flash.DataModel.Database.Interface
{
    /// <summary>
    /// Interface for Data Access Layer Image Contract
    /// </summary>
    public interface IFlashImageToUpload : IFlashTaskParam, IDisposable
    {
        /// <summary>
        /// Image file stream, locked until disposed.
        /// </summary>
        Lazy<Stream> FileData { get; }

        /// <summary>
        /// Amount of total well on one plate
        /// </summary>
        int TotalWell { get; }

        /// <summary>
        /// Position of plate
        /// </summary>
        int Position { get; }

        /// <summary>
        /// Path to upload
        /// </summary>
        string CanonicalPath { get; }

        /// <summary>
        /// Creation date
        /// </summary>
        string CreatedDate { get; set; }

        /// <summary>
        /// Returns plate barcode.
        /// </summary>
        public string GetBarcode();
    }
}
