/*
 * Command payload to run an experiment: it names the drawer and gives the plate's Guid and an
 * integer slot, expecting an AcknowledgeBase reply.
 */
using Flash.Infrastructure.Messaging.Abstractions.Messages;

namespace Flash.Features.Business.LabAutomation.Abstractions.Commands.RunExperiment;

public class RunExperimentCommandPayload : PayloadBase, IRequestWithResponseMessage<AcknowledgeBase>
{
    public string DrawerName { get; set; } = string.Empty;

    public Guid PlateId { get; set; }

    public int SlotId { get; set; }
}
