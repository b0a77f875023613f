/*
 * Request message for a sensor read error at a drawer slot, answered with a bool.
 */
using Flash.Infrastructure.Messaging.Abstractions.Messages;
using MediatR;

namespace Flash.Features.Business.PlateProcessing.Abstractions;

public sealed class SensorReadErrorRequest : IRequestWithResponseMessage<bool>
{
    public int DrawerId { get; set; }
    public int DrawerSlot { get; set; }
}
