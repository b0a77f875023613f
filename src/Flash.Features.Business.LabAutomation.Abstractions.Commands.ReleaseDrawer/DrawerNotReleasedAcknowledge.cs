/*
 * Reply for a booking not released; it has no constructor that fills Event.
 */
namespace Flash.Features.Business.LabAutomation.Abstractions.Commands.ReleaseDrawer;

public class DrawerNotReleasedAcknowledge : AcknowledgeBase
{
    public override string EventType => Models.Constants.EventType.DRAWER_BOOKING_NOT_RELEASED;
}
