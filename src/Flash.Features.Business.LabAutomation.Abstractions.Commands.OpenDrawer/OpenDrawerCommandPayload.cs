/*
 * Command payload asking to open the named drawer; declares AcknowledgeBase as its reply type.
 */
using Flash.Infrastructure.Messaging.Abstractions.Messages;

namespace Flash.Features.Business.LabAutomation.Abstractions.Commands.OpenDrawer;

public class OpenDrawerCommandPayload : PayloadBase, IRequestWithResponseMessage<AcknowledgeBase>
{
    public string DrawerName { get; set; } = string.Empty;
}
