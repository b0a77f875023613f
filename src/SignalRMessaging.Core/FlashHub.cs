/*
 * Handles SignalR client connections and disconnections, and reports connection state to the rest
 * of the application. On connect, the hub records the connection id in the verifier. It then
 * publishes rebooting and remote-connection state on the process-wide event bus, where
 * SignalRWebSocketRegistration forwards those events to every client. Finally it announces the new
 * connection id on the injected message bus. On disconnect it only logs the event and marks the id
 * disconnected.
 */
using Flash.DataModel.EventArguments;
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;
using Flash.Infrastructure.Messaging.Abstractions.Deprecated;
using Flash.Infrastructure.SignalRMessaging.Abstractions;
using Flash.Infrastructure.SignalRMessaging.Abstractions.Models;
using Talbetra.Flash.Common.Logger;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;

namespace SignalRMessaging.Core;

public class FlashHub : Hub
{
    public FlashHub(IHostApplicationLifetime applicationLifetime,
                    ISoftwareSuiteConfiguration softwareSuiteConfiguration,
                    ISignalRConnectionVerifier signalRConnectionVerifier,
                    Flash.Infrastructure.Messaging.Abstractions.IMessageBus messageBus,
                    ICSWLogger logger)
    {
        _logger = logger;
        _applicationLifetime = applicationLifetime;
        _signalRConnectionVerifier = signalRConnectionVerifier;
        _messageBus = messageBus;
        _softwareSuiteConfiguration = softwareSuiteConfiguration;
    }

    private readonly ISoftwareSuiteConfiguration _softwareSuiteConfiguration;
    private readonly ISignalRConnectionVerifier _signalRConnectionVerifier;
    private readonly IHostApplicationLifetime _applicationLifetime;
    private readonly Flash.Infrastructure.Messaging.Abstractions.IMessageBus _messageBus;
    private readonly ICSWLogger _logger;

    public override async Task OnConnectedAsync()
    {
        // While the host is stopping, the connection is logged but not recorded in the verifier,
        // no established message is sent, and the base handler is skipped.
        if (_applicationLifetime.ApplicationStopping.IsCancellationRequested)
        {
            _logger.LogWarn($"Application is shutting down..., connectionId: {Context.ConnectionId}");

            // Flags rebooting as true so that clients receive the SetInstrumentIsRebooting topic
            // during shutdown.
            RedbusMessageBus.Instance.EventBus.Publish(new Redbus.Events.PayloadEvent<InstrumentIsRebootingEventArgs>(new(true)));

            return;
        }

        _logger.LogInfo($"SignalR Client connected, connectionId: {Context.ConnectionId}");
        Console.WriteLine($"SignalR :: Client connected, connectionId: {Context.ConnectionId}");
        _signalRConnectionVerifier.Connected(Context.ConnectionId);

        // ApplicationStarted is cancelled once the host has fully started, so rebooting is cleared
        // only after startup completes and while no shutdown has begun.
        if (_applicationLifetime.ApplicationStarted.IsCancellationRequested
         && !_applicationLifetime.ApplicationStopping.IsCancellationRequested)
        {
            RedbusMessageBus.Instance.EventBus.Publish(new Redbus.Events.PayloadEvent<InstrumentIsRebootingEventArgs>(new(false)));
        }
        
        // Pushes the configured remote-connection value to clients on each connect, so a newly
        // joined client learns it immediately.
        RedbusMessageBus.Instance.EventBus.Publish(new Redbus.Events.PayloadEvent<InstrumentRemoteConnectionEventArgs>(new(_softwareSuiteConfiguration.RemoteConnection)));

        // This publish is awaited before the base handler runs, so a failure here propagates out
        // of OnConnectedAsync.
        await _messageBus.PublishAsync(new SignalRConnectionEstablishMessage
        {
            ConnectionId = Context.ConnectionId
        });

        await base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception exception)
    {
        // The exception is null on a normal close, in which case the interpolated message part is
        // empty.
        _logger.LogInfo($"SignalR Client disconnected, connectionId: {Context.ConnectionId}, exception: {exception?.Message}");
        Console.WriteLine($"SignalR :: Client disconnected, connectionId: {Context.ConnectionId}, exception: {exception?.Message}");
        _signalRConnectionVerifier.Disconnected(Context.ConnectionId);

        return base.OnDisconnectedAsync(exception);
    }
}
