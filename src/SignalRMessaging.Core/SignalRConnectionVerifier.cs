/*
 * Tracks SignalR connection ids in an in-memory list and reports whether any tracked connection is
 * still flagged as connected. Entries are only flagged on disconnect, never removed.
 */
using Flash.Infrastructure.SignalRMessaging.Abstractions;
using Flash.Infrastructure.SignalRMessaging.Abstractions.Models;

namespace SignalRMessaging.Core;

public class SignalRConnectionVerifier : ISignalRConnectionVerifier
{
    public bool SignalRIsConnected => _connections.Any(x => x.IsConnected);

    public void Connected(string connectionId)
    {
        // Appends a new entry every time, even if the same id is already present.
        _connections.Add(new SignalRConnection { ConnectionId = connectionId, IsConnected = true });
    }

    public void Disconnected(string connectionId)
    {
        // Only the first entry with a matching id is flagged, and an unknown id is ignored.
        var connection = _connections.FirstOrDefault(x => x.ConnectionId == connectionId);
        if (connection != null)
        {
            connection.IsConnected = false;
        }
    }
    
    private readonly IList<SignalRConnection> _connections = new List<SignalRConnection>();
}
