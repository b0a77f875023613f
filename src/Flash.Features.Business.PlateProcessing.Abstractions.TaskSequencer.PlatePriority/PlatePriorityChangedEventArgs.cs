/*
 * Event payload carrying a set of new plate priorities, each given as drawer, slot and priority.
 */
namespace Flash.Features.Business.PlateProcessing.Abstractions.TaskSequencer.PlatePriority;

public sealed class PlatePriorityChangedEventArgs : EventArgs
{
    public PlatePriorityChangedEventArgs(IEnumerable<PlatePriorityChangedArg> args)
    {
        NewPlatePriorities = args; 
    }
    
    public IEnumerable<PlatePriorityChangedArg> NewPlatePriorities { get; set; }
}
