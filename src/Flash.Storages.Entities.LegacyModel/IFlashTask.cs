using System;

namespace Flash.Storages.Entities.LegacyModel
{
    /// <summary>
    /// Provides the cancel and retry actions of a task.
    /// NOTE: Reason for existence of this legacy interface is DPCR-S.
    /// </summary>
    public interface IFlashTaskAction
    {
        /// <summary>
        /// Provides feedback from the user about a cancel task operation. 
        /// </summary>
        Action OnCancelTask { get; set; }

        /// <summary>
        /// Provides feedback from the user about a retry task operation. 
        /// </summary>
        Action OnRetryTask { get; set; }
    }
}
