/*
 * Records one status change of a plate task: when it happened, the user id, the status and the
 * kind of change.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Flash.DataModel.Database.Enums;

namespace Flash.Storages.Entities.Models;

[ExcludeFromCodeCoverage]
public class FlashPlateTaskHistory
{
    public DateTimeOffset ActionDate { get; set; }
    public virtual FlashPlateTask FlashPlateTask { get; set; }
    public int FlashPlateId { get; set; }
    public int Id { get; set; }
    public int RunStepId { get; set; }
    public PlateTaskStatusEnum PlateTaskStatus { get; set; }
    public StateChangeEnum StateChange { get; set; }
    public string UserId { get; set; }
}
