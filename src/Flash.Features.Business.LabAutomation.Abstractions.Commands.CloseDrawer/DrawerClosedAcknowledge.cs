/*
 * Reply for a closed drawer: the constructor stores the given text in Event, tagged DRAWER_CLOSED.
 */
namespace Flash.Features.Business.LabAutomation.Abstractions.Commands.CloseDrawer;

public class DrawerClosedAcknowledge : AcknowledgeBase
{
    public DrawerClosedAcknowledge(string eventData)
    {
        Event = eventData;
    }

    public override string EventType => Models.Constants.EventType.DRAWER_CLOSED;
}
