/*
 * One audit trail event: when it happened, its SynchronizationAuditEnum kind, and its plate, value
 * and user name fields.
 */
using Flash.DataModel.Database.Enums;
using System;

namespace Flash.DataModel.Suite
{
    public interface IFlashAuditTrailTask : IFlashTaskParam
    {
        DateTimeOffset CreatedDate { get; set; }

        SynchronizationAuditEnum SynchronizationAudit { get; set; }

        string PlateId { get; set; }

        string EventValue { get; set; }

        string UserName { get; set; }
    }
}
