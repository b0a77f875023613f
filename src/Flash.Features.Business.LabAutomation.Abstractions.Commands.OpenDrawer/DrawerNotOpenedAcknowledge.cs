/*
 * Reply for a drawer that did not open: the constructor stores the text in Event, tagged
 * DRAWER_NOT_OPENED.
 */
namespace Flash.Features.Business.LabAutomation.Abstractions.Commands.OpenDrawer;

public class DrawerNotOpenedAcknowledge : AcknowledgeBase
{
    public DrawerNotOpenedAcknowledge(string eventData)
    {
        Event = eventData;
    }

    public override string EventType => Models.Constants.EventType.DRAWER_NOT_OPENED;
}
