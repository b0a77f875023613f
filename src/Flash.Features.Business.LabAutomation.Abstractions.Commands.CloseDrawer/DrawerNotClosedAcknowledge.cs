/*
 * Reply for a drawer that did not close: the constructor stores the text in Event, tagged
 * DRAWER_NOT_CLOSED.
 */
namespace Flash.Features.Business.LabAutomation.Abstractions.Commands.CloseDrawer;

public class DrawerNotClosedAcknowledge : AcknowledgeBase
{
    public DrawerNotClosedAcknowledge(string eventData)
    {
        Event = eventData;
    }

    public override string EventType => Models.Constants.EventType.DRAWER_NOT_CLOSED;
}
