/*
 * Broadcasts a topic and payload to every connected FlashHub client by invoking the client method
 * ApiMessageBusMessageReceived with a MessageBusEventArgs. It optionally logs the serialized
 * payload first.
 */
using Flash.DataModel.EventArguments;
using Flash.Infrastructure.SignalRMessaging.Abstractions;
using Flash.Infrastructure.SignalRMessaging.Abstractions.Models;
using Flash.Utils.Serialization.Json;
using Microsoft.AspNetCore.SignalR;
using Talbetra.Flash.Common.Logger;

namespace SignalRMessaging.Core;

public class SignalRMessageSender : ISignalRMessageSender
{
    private readonly IHubContext<FlashHub> _flashHubContext;
    private readonly ICSWLogger _logger;

    public SignalRMessageSender(IHubContext<FlashHub> flashHubContext, ICSWLogger logger)
    {
        _flashHubContext = flashHubContext;
        _logger = logger;
    }

    public void Send<T>(PayloadMessage<T> model)
    {
        // The payload is serialized to JSON only when debug logging is on, so no serialization
        // cost occurs otherwise.
        if (_logger.IsDebugEnabled)
        {
            var serializer = new JsonNetSerializer();
            var bodyContents = $"Topic: {model.Topic}, Payload: {serializer.Serialize(model.Payload)}";

            _logger.LogDebug($"[WEBSOCKET], {bodyContents}");
        }

        // The returned task is not awaited, so Send returns before delivery and sending errors are
        // not observed here.
        _flashHubContext.Clients.All
                        .SendAsync("ApiMessageBusMessageReceived", new MessageBusEventArgs(model.Topic, model.Payload));
    }
}
