/*
 * Manual-close notice naming a drawer; it has no command id and no typed reply.
 */
using Flash.Infrastructure.Messaging.Abstractions.Messages;

namespace Flash.Features.Business.LabAutomation.Abstractions.Commands.CloseDrawerManually;

public class CloseDrawerManuallyPayload : IRequestMessage
{
    public string DrawerName { get; set; } = string.Empty;
}
