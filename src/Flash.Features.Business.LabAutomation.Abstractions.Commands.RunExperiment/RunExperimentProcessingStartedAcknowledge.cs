/*
 * Reply that experiment processing began; it has no constructor that fills Event.
 */
namespace Flash.Features.Business.LabAutomation.Abstractions.Commands.RunExperiment;

public class RunExperimentProcessingStartedAcknowledge : AcknowledgeBase
{
    public override string EventType => Models.Constants.EventType.EXPERIMENT_PROCESSING_STARTED;
}
