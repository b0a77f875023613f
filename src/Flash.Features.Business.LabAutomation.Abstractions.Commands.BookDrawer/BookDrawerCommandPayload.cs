/*
 * Command payload asking to book the named drawer; declares AcknowledgeBase as its reply type.
 */
using Flash.Infrastructure.Messaging.Abstractions.Messages;

namespace Flash.Features.Business.LabAutomation.Abstractions.Commands.BookDrawer;

public class BookDrawerCommandPayload : PayloadBase, IRequestWithResponseMessage<AcknowledgeBase>
{
    public string DrawerName { get; set; } = string.Empty;
}
