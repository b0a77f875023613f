/*
 * Reply for a released drawer booking: the constructor stores the text in Event, tagged
 * DRAWER_BOOKING_RELEASED.
 */
namespace Flash.Features.Business.LabAutomation.Abstractions.Commands.ReleaseDrawer;

public class DrawerReleasedAcknowledge : AcknowledgeBase
{
    public DrawerReleasedAcknowledge(string eventData)
    {
        Event = eventData;
    }

    public override string EventType => Models.Constants.EventType.DRAWER_BOOKING_RELEASED;
}
