/*
 * Columns of one synchronization record, with a creation time and separate processing and purge
 * times; ProcessedDate and PurgedDate are nullable, so they can stay empty while the record waits.
 */
using System;

namespace Flash.DataModel.Database.Interface
{
    /// <summary>
    /// SlaveSynchronization database contract
    /// </summary>
    public interface ISynchronizationQuery
    {
        int Id { get; set; }
        DateTime CreatedDate { get; set; }
        int SynchronizationActivityId { get; set; }
        int SynchronizationStatusId { get; set; }
        DateTime? ProcessedDate { get; set; }
        DateTime? PurgedDate { get; set; }
        string Path { get; set; }
        int RunStepId { get; set; }
        string PlateUuid { get; set; }
        string PlateBarcode { get; set; }
        string ProfileDetail { get; set; }
        string Parameter4 { get; set; }
    }
}
