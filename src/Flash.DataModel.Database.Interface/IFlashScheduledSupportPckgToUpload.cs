using Flash.DataModel.Suite;
using System;

namespace Flash.DataModel.Database.Interface
{
    /// <summary>
    /// Interface for Data Access Layer Scheduled Support Package Contract
    /// </summary>
    public interface IFlashScheduledSupportPckgToUpload : IFlashTaskParam, IDisposable
    {
        /// <summary>
        /// Submitted or sent date
        /// </summary>
        DateTime DueDate { get; set; }

        /// <summary>
        /// From date measurement to consider
        /// </summary>
        DateTime FromDate { get; set; }

        /// <summary>
        /// To date measurement to consider
        /// </summary>
        DateTime ToDate { get; set; }

        /// <summary>
        /// Path where the eventual support package has to be saved.
        /// </summary>
        string CanonicalPath { get; set; }
    }
}
