/*
 * Reply for a drawer opened by hand: the constructor stores the given text in Event, with
 * EventType fixed to DRAWER_OPENED_MANUALLY.
 */
namespace Flash.Features.Business.LabAutomation.Abstractions.Commands.OpenDrawerManually;

public class OpenedDrawerManuallyAcknowledge : AcknowledgeBase
{
    public OpenedDrawerManuallyAcknowledge(string eventData)
    {
        Event = eventData;
    }

    public override string EventType => Models.Constants.EventType.DRAWER_OPENED_MANUALLY;
}
