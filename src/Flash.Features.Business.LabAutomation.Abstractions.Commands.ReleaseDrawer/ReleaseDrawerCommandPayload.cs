/*
 * Command payload asking to release the named drawer's booking; declares AcknowledgeBase as its
 * reply type.
 */
using Flash.Infrastructure.Messaging.Abstractions.Messages;

namespace Flash.Features.Business.LabAutomation.Abstractions.Commands.ReleaseDrawer;

public class ReleaseDrawerCommandPayload : PayloadBase, IRequestWithResponseMessage<AcknowledgeBase>
{
    public string DrawerName { get; set; } = string.Empty;
}
