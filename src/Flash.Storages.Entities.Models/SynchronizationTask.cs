/*
 * Row for a queued synchronization activity and the source that the TryParse methods read. The
 * activity decides which parameter type claims it. Path, Parameter4, Counter and RunStepId take
 * meanings that depend on that activity, and ProcessedDate serves as the due date of scheduled
 * support packages.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Flash.DataModel.Database.Enums;

namespace Flash.Storages.Entities.Models;

[ExcludeFromCodeCoverage]
public class SynchronizationTask
{
    public DateTimeOffset CreatedDate { get; set; }
    public DateTimeOffset? ProcessedDate { get; set; }
    public DateTimeOffset? PurgedDate { get; set; }
    public virtual FlashPlate FlashPlate { get; set; }
    public int Counter { get; set; }
    public int Id { get; set; }
    public int RunStepId { get; set; }
    public int? FlashPlateId { get; set; }
    public int? NotificationId { get; set; }
    public virtual Notification Notification { get; set; }
    public string CreatedBy { get; set; }
    /// <summary>
    /// Holds the audit event text for CreateAuditTrail and an integer position for
    /// CreateImageToUpload.
    /// </summary>
    public string Parameter4 { get; set; }
    public string Path { get; set; }
    public SynchronizationActivityEnum SynchronizationActivity { get; set; }
    public SynchronizationAuditEnum? SynchronizationAudit { get; set; }
    public SynchronizationStatusEnum SynchronizationStatus { get; set; }

    public override string ToString()
    {
        // FlashPlate has no ToString override here, so it prints as its type name, or as empty
        // when null.
        return
            $@"{nameof(Id)}: {Id}, {nameof(CreatedDate)}: {CreatedDate}, {nameof(ProcessedDate)}: {ProcessedDate}, {nameof(PurgedDate)}: {PurgedDate}, {nameof(FlashPlate)}: {FlashPlate}, {nameof(Counter)}: {Counter}, {nameof(RunStepId)}: {RunStepId}, {nameof(FlashPlateId)}: {FlashPlateId}, {nameof(NotificationId)}: {NotificationId}, {nameof(CreatedBy)}: {CreatedBy}, {nameof(Parameter4)}: {Parameter4}, {nameof(Path)}: {Path}, {nameof(SynchronizationActivity)}: {SynchronizationActivity}, {nameof(SynchronizationAudit)}: {SynchronizationAudit}, {nameof(SynchronizationStatus)}: {SynchronizationStatus}";
    }
}
