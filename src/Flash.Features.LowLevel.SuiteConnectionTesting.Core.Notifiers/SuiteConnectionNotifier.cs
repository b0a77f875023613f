/*
 * Pushes each Suite connection status to the UI as a payload message on a fixed topic through the
 * SignalR sender, one message per call.
 */
using Flash.Infrastructure.SignalRMessaging.Abstractions;
using Flash.Infrastructure.SignalRMessaging.Abstractions.Models;

namespace Flash.Features.LowLevel.SuiteConnectionTesting.Core.Notifiers;

/// <summary>
/// Tells the UI (SignalR topic "SuiteConnectionStatusChanged") that the Suite connection state changed.
/// </summary>
public interface ISuiteConnectionNotifier
{
    void NotifySuiteConnectionStatus(SuiteConnectionStatus status);
}

internal sealed class SuiteConnectionNotifier : ISuiteConnectionNotifier
{
    public const string TOPIC = "SuiteConnectionStatusChanged";

    private readonly ISignalRMessageSender _sender;

    public SuiteConnectionNotifier(ISignalRMessageSender sender)
    {
        _sender = sender;
    }

    public void NotifySuiteConnectionStatus(SuiteConnectionStatus status)
    {
        // The status is sent as given; it is not compared with the previous one, and repeats are
        // not filtered.
        _sender.Send(new PayloadMessage<SuiteConnectionStatus>(TOPIC, status));
    }
}
