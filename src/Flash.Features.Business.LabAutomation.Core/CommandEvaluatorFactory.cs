/*
 * Turns a next-command result from the suite into a typed request and sends it over the message
 * bus, returning the acknowledgement from whichever handler answers it. The command's Type string
 * selects the payload type, and the result is converted to that payload. The bus call is then
 * awaited with the caller's token.
 */
using Flash.Features.Business.LabAutomation.Abstractions.Commands;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.BookDrawer;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.CloseDrawer;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.OpenDrawer;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.ReleaseDrawer;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.RunExperiment;
using Flash.Features.Business.LabAutomation.Abstractions.Models;
using Flash.Features.Business.LabAutomation.Core.Enums;
using Talbetra.Flash.Common.Logger;
using Flash.Infrastructure.Messaging.Abstractions;
using MediatR;

namespace Flash.Features.Business.LabAutomation.Core;

internal sealed class CommandEvaluatorFactory : ICommandEvaluatorFactory
{
    private readonly IMessageBus _messageBus;
    private readonly ICSWLogger _logger;

    public CommandEvaluatorFactory(IMessageBus messageBus, ICSWLogger logger)
    {
        _messageBus = messageBus;
        _logger = logger;
    }

    public async Task<AcknowledgeBase> EvaluateAsync(NextCommandResult response, CancellationToken token)
    {
        // Enum.Parse is case-sensitive and throws ArgumentException for an unknown name or a null
        // Type, which becomes an empty string. A numeric string parses but falls to the default
        // arm and throws ArgumentOutOfRangeException unless it matches a listed member.
        return Enum.Parse<AutomationCommandEnum>(response.Type ?? string.Empty) switch
        {
            AutomationCommandEnum.BOOK_DRAWER => await PublishRequestAsync<BookDrawerCommandPayload>(token),
            AutomationCommandEnum.RELEASE_DRAWER_BOOKING => await PublishRequestAsync<ReleaseDrawerCommandPayload>(token),
            AutomationCommandEnum.OPEN_DRAWER => await PublishRequestAsync<OpenDrawerCommandPayload>(token),
            AutomationCommandEnum.CLOSE_DRAWER => await PublishRequestAsync<CloseDrawerCommandPayload>(token),
            AutomationCommandEnum.RUN_EXPERIMENT => await PublishRequestAsync<RunExperimentCommandPayload>(token),
            _ => throw new ArgumentOutOfRangeException(nameof(response))
        };

        // T must be a PayloadBase so its Type can be logged and a request answered with
        // AcknowledgeBase so the bus can route it. It must also have a parameterless constructor.
        async Task<AcknowledgeBase> PublishRequestAsync<T>(CancellationToken cancellationToken = default) where T : PayloadBase, IRequest<AcknowledgeBase>, new()
        {
            T payload = response.To<T>();

            _logger.LogDebug($"{Constant.LA_LOG_PREF} Publishing request started: {payload.Type}");
            AcknowledgeBase content = await _messageBus.PublishRequestAsync<T, AcknowledgeBase>(payload, cancellationToken);
            _logger.LogDebug($"{Constant.LA_LOG_PREF} Publishing request done: {payload.Type}");

            return content;
        }
    }
}
