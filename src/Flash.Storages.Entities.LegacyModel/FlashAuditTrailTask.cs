/*
 * Converts a synchronization task that records an audit event into a typed audit-trail parameter
 * holding event text, user, plate and time.
 */
using System;
using Flash.DataModel.Database.Enums;
using Flash.DataModel.Suite;
using Flash.Storages.Entities.Models;

namespace Flash.Storages.Entities.LegacyModel;

public class FlashAuditTrailTask : FlashTaskParamBase, IFlashAuditTrailTask
{
    public DateTimeOffset CreatedDate { get; set; }
    public string EventValue { get; set; }
    public string PlateId { get; set; }
    public string UserName { get; set; }
    public SynchronizationAuditEnum SynchronizationAudit { get; set; }

    /// <summary>
    /// Succeeds only when the task is a CreateAuditTrail activity and also carries an audit kind;
    /// otherwise output is left untouched and false is returned. The input must be non-null.
    /// </summary>
    public new static bool TryParse(
        SynchronizationTask input,
        ref IFlashTaskParam output
    )
    {
        if (
            !input.SynchronizationAudit.HasValue
            || input.SynchronizationActivity != SynchronizationActivityEnum.CreateAuditTrail
        )
        {
            return false;
        }

        // Parameter4 supplies the event text, and a task without a plate gives a null PlateId.
        output = new FlashAuditTrailTask
        {
            EventValue = input.Parameter4,
            SynchronizationAudit = input.SynchronizationAudit.Value,
            UserName = input.CreatedBy,
            PlateId = input.FlashPlate?.PlateUuid,
            CreatedDate = input.CreatedDate,
        };

        output.SetId(input.Id);
        return true;
    }
}
