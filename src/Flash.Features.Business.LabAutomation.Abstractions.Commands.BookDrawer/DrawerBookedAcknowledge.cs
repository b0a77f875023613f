/*
 * Reply for a booked drawer: the constructor stores the given text in Event, tagged DRAWER_BOOKED.
 */
namespace Flash.Features.Business.LabAutomation.Abstractions.Commands.BookDrawer;

public class DrawerBookedAcknowledge : AcknowledgeBase
{
    public DrawerBookedAcknowledge(string eventData)
    {
        Event = eventData;
    }

    public override string EventType => Models.Constants.EventType.DRAWER_BOOKED;
}
