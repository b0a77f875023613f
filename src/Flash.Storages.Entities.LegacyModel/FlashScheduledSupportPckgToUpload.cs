/*
 * Describes a scheduled support package upload with a path, an optional date range and a due date,
 * built from ScheduledCreateSupportPackage tasks.
 */
using System;
using Flash.DataModel.Database.Enums;
using Flash.DataModel.Database.Interface;
using Flash.DataModel.Suite;
using Flash.Storages.Entities.Models;

namespace Flash.Storages.Entities.LegacyModel;

public class FlashScheduledSupportPckgToUpload : FlashTaskParamBase, IFlashScheduledSupportPckgToUpload
{
    public FlashScheduledSupportPckgToUpload(string canonicalPath, DateTime? fromDate, DateTime? toDate,
        DateTime dueDate)
    {
        CanonicalPath = canonicalPath;
        // Absent range ends become DateTime.MinValue, so the properties are never null and
        // MinValue marks a missing bound.
        FromDate = fromDate ?? DateTime.MinValue;
        ToDate = toDate ?? DateTime.MinValue;
        DueDate = dueDate;
    }

    public DateTime DueDate { get; set; }

    public DateTime FromDate { get; set; }

    public DateTime ToDate { get; set; }
    public string CanonicalPath { get; set; }

    public void Dispose()
    {
    }

    public new static bool TryParse(SynchronizationTask input, ref IFlashTaskParam output)
    {
        if (input == null)
        {
            return false;
        }

        if (input.SynchronizationActivity != SynchronizationActivityEnum.ScheduledCreateSupportPackage)
        {
            return false;
        }

        // The range is left open here. The due date is the date part of the processed date, or of
        // MinValue when the task has no processed date.
        output =
            new FlashScheduledSupportPckgToUpload(input.Path, null, null,
                input.ProcessedDate.GetValueOrDefault(DateTimeOffset.MinValue).Date);
        output.SetId(input.Id);

        return true;
    }
}
