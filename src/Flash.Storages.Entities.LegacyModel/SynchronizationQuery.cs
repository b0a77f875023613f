/*
 * Plain settable data holder implementing `ISynchronizationQuery`: one synchronization task row
 * with its plate identifiers, step, activity and status ids, and timestamps. `ProcessedDate` and
 * `PurgedDate` are nullable because those stages may not have happened yet.
 */
using Flash.DataModel.Database.Interface;
using System;

namespace Flash.Storages.Entities.LegacyModel
{
    public class SynchronizationQuery : ISynchronizationQuery
    {
        public SynchronizationQuery()
        {
        }

        public DateTime CreatedDate { get; set; }

        public int Id { get; set; }
        public int RunStepId { get; set; }

        /// <summary>
        /// Numeric activity and status ids are stored as plain integers rather than enum values.
        /// </summary>
        public int SynchronizationActivityId { get; set; }

        public int SynchronizationStatusId { get; set; }

        public string Parameter4 { get; set; }

        public string Path { get; set; }

        public string PlateBarcode { get; set; }

        public string PlateUuid { get; set; }

        public DateTime? ProcessedDate { get; set; }

        public string ProfileDetail { get; set; }

        public DateTime? PurgedDate { get; set; }
    }
}
