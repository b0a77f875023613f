/*
 * Command payload asking to close the named drawer; DrawerName defaults to an empty string.
 */
using Flash.Infrastructure.Messaging.Abstractions.Messages;

namespace Flash.Features.Business.LabAutomation.Abstractions.Commands.CloseDrawer;

public class CloseDrawerCommandPayload : PayloadBase, IRequestWithResponseMessage<AcknowledgeBase>
{
    public string DrawerName { get; set; } = string.Empty;
}
