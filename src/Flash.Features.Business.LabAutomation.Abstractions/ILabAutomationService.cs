/*
 * Carries out one fetched automation command. Both the command and the reply it returns may be
 * null, so callers must handle the absence of either.
 */
using Flash.Features.Business.LabAutomation.Abstractions.Commands;
using Flash.Features.Business.LabAutomation.Abstractions.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Flash.Features.Business.LabAutomation.Abstractions;

public interface ILabAutomationService
{
    Task<AcknowledgeBase?> ProceedNextAutomationCommandAsync(NextCommandResult? command, CancellationToken cancellationToken);
}
