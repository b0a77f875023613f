/*
 * Message shapes for SignalR: a payload tagged with a topic, a connection record, and a MediatR
 * notification raised when a client connection is established.
 */
using MediatR;

namespace Flash.Infrastructure.SignalRMessaging.Abstractions.Models
{
    public class PayloadMessage<T>
    {
        public PayloadMessage(string topic, T payload)
        {
            Topic = topic;
            Payload = payload;
        }

        public string Topic { get; }

        public T Payload { get; }
    }

    public class SignalRConnection
    {
        public string ConnectionId { get; set; }

        public bool IsConnected { get; set; }
    }

    /// <summary>
    /// Being an INotification, it is published through MediatR, so every handler receives the
    /// connection id.
    /// </summary>
    public class SignalRConnectionEstablishMessage : INotification
    {
        public string ConnectionId { get; set; }
    }
}

namespace Flash.Infrastructure.SignalRMessaging.Abstractions.Models
{
    /// <summary>
    /// Topics sent to the UI; the names are the topic strings.
    /// </summary>
    public enum CommunicationTopic
    {
        /// <summary>
        /// Renaming a member changes the topic string clients must listen for.
        /// </summary>
        OnDownloadSupportPackageStartEnd,
        InstrumentTestReport,
        ScanBarcodeOperation,
        CertificateStatusReceived,
        SetInstrumentIsRebooting,
        SetInstrumentRemoteConnection
    }
}
