/*
 * Remote side of the command loop: a command is fetched and later acknowledged by its Guid.
 * Unsolicited events and instrument status are pushed separately, and the status push returns a
 * bool.
 */
using Flash.Features.Business.LabAutomation.Abstractions.Commands;
using Flash.Features.Business.LabAutomation.Abstractions.Models;

namespace Flash.Features.Business.LabAutomation.Abstractions;

public interface ILabAutomationApiService
{
    Task<NextCommandResult> GetNextCommandAsync();
    Task<AcknowledgeCommandResult> AcknowledgeCommandAsync(Guid commandId, AcknowledgeBase data);
    Task ReportUnsolicitedEventAsync(AcknowledgeBase data);
    Task<bool> SendInstrumentStatusAsync(InstrumentState data);
}
