/*
 * Contracts for sending topic payloads to SignalR clients, tracking connection ids as clients
 * connect and disconnect, and registering the web-socket handlers.
 */
using Flash.Infrastructure.SignalRMessaging.Abstractions.Models;

namespace Flash.Infrastructure.SignalRMessaging.Abstractions
{
    public interface ISignalRMessageSender
    {
        void Send<T>(PayloadMessage<T> model);
    }

    public interface ISignalRConnectionVerifier
    {
        bool SignalRIsConnected { get; }

        void Connected(string connectionId);

        void Disconnected(string connectionId);
    }

    public interface ISignalRWebSocketRegistrations
    {
        void Register();
    }
}
