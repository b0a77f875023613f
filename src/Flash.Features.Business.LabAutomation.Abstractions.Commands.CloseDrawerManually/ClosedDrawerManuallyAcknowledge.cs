/*
 * Reply for a drawer closed by hand: the constructor stores the given text in Event, with
 * EventType fixed to DRAWER_CLOSED_MANUALLY.
 */
namespace Flash.Features.Business.LabAutomation.Abstractions.Commands.CloseDrawerManually;

public class ClosedDrawerManuallyAcknowledge : AcknowledgeBase
{
    public ClosedDrawerManuallyAcknowledge(string eventData)
    {
        Event = eventData;
    }

    public override string EventType => Models.Constants.EventType.DRAWER_CLOSED_MANUALLY;
}
