/*
 * One plate's new priority, identified by its drawer and slot numbers.
 */
namespace Flash.Features.Business.PlateProcessing.Abstractions.TaskSequencer.PlatePriority;

public sealed class PlatePriorityChangedArg
{
    public int DrawerId { get; set; }
    public int SlotId { get; set; }
    public int NewPriority { get; set; }
}
