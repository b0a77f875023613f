/*
 * An acknowledgement that stores the caller's event data and reports its type as experiment
 * aborted.
 */
namespace Flash.Features.Business.LabAutomation.Abstractions.Commands.RunExperiment;

public class ExperimentAbortedAcknowledge : AcknowledgeBase
{
    public ExperimentAbortedAcknowledge(string eventData)
    {
        Event = eventData;
    }

    public override string EventType => Models.Constants.EventType.EXPERIMENT_ABORTED;
}
