/*
 * Manual-open notice; unlike the close notice, DrawerName is nullable with no default.
 */
using Flash.Infrastructure.Messaging.Abstractions.Messages;

namespace Flash.Features.Business.LabAutomation.Abstractions.Commands.OpenDrawerManually;

public class OpenDrawerManuallyPayload : IRequestMessage
{
    public string? DrawerName { get; set; }
}
