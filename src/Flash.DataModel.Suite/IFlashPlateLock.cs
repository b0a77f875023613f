using Flash.DataModel.Database.Enums;
using System;

namespace Flash.DataModel.Suite
{
    /// <summary>
    /// This is mainly used when plate is being locked while transferring information to suite.
    /// </summary>
    public interface IFlashPlateLock : IFlashTaskParam, IDisposable
    {
        /// <summary>
        /// Uuid names the locked plate, and SyncActivity names the synchronization activity the
        /// lock belongs to.
        /// </summary>
        string Uuid { get; set; }

        SynchronizationActivityEnum SyncActivity { get; set; }
    }
}
