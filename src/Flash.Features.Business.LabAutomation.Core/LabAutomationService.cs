/*
 * Entry point for executing a next command: it logs the command type and passes the command to the
 * command evaluator factory.
 */
using Talbetra.Flash.Common.Logger;
using System.Threading;
using Flash.Features.Business.LabAutomation.Abstractions;
using Flash.Features.Business.LabAutomation.Abstractions.Commands;
using Flash.Features.Business.LabAutomation.Abstractions.Models;

#pragma warning disable CS8618, CS0649
namespace Flash.Features.Business.LabAutomation.Core;

internal sealed class LabAutomationService : ILabAutomationService
{
    private readonly ICommandEvaluatorFactory _commandEvaluatorFactory;
    private readonly ICSWLogger _logger;

    public LabAutomationService(ICommandEvaluatorFactory commandEvaluatorFactory, ICSWLogger logger)
    {
        _commandEvaluatorFactory = commandEvaluatorFactory;
        _logger = logger;
    }

    /// <summary>
    /// Any exception, including an unknown command type or a cancellation, is logged and turned
    /// into a null result. A null return therefore means the command could not be evaluated.
    /// </summary>
    public async Task<AcknowledgeBase?> ProceedNextAutomationCommandAsync(NextCommandResult command, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInfo($"{Constant.LA_LOG_PREF} Processing next command, type: {command.Type}.");
            return await _commandEvaluatorFactory.EvaluateAsync(command, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogException($"{Constant.LA_LOG_PREF} Exception:", ex);
            return null;
        }
    }
}
