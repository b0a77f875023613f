/*
 * Stores one task of a plate for a run step, with its status, profile type, serialized profile
 * detail and status history.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using Flash.DataModel.Database.Enums;

namespace Flash.Storages.Entities.Models;

[ExcludeFromCodeCoverage]
public class FlashPlateTask
{
    public virtual FlashPlate FlashPlate { get; set; }
    public virtual ICollection<FlashPlateTaskHistory> FlashPlateTaskHistories { get; set; }
    public int FlashPlateId { get; set; }
    public int RunStepId { get; set; }
    public PlateTaskStatusEnum PlateTaskStatus { get; set; }
    /// <summary>
    /// The first task's value becomes FlashPlateToUpload's serialized string.
    /// </summary>
    public string ProfileDetail { get; set; }
    public TaskProfileTypeEnum TaskProfileType { get; set; }
}
