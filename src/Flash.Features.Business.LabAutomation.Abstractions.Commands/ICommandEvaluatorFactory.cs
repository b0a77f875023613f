/*
 * Turns a fetched NextCommandResult into the AcknowledgeBase reply to send back, asynchronously;
 * its result is declared non-null and the call can be cancelled.
 */
using Flash.Features.Business.LabAutomation.Abstractions.Commands;
using Flash.Features.Business.LabAutomation.Abstractions.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Flash.Features.Business.LabAutomation.Abstractions.Commands;

public interface ICommandEvaluatorFactory
{
    Task<AcknowledgeBase> EvaluateAsync(NextCommandResult response, CancellationToken token);
}
