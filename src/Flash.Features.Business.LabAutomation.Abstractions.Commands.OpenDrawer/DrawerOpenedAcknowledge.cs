/*
 * Reply for an opened drawer: the constructor stores the given text in Event, tagged
 * DRAWER_OPENED.
 */
namespace Flash.Features.Business.LabAutomation.Abstractions.Commands.OpenDrawer;

public class DrawerOpenedAcknowledge : AcknowledgeBase
{
    public DrawerOpenedAcknowledge(string eventData)
    {
        Event = eventData;
    }

    public override string EventType => Models.Constants.EventType.DRAWER_OPENED;
}
