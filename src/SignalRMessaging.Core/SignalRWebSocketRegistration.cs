/*
 * Bridges in-process events to SignalR clients. Register subscribes on the process-wide event bus
 * to eleven payload event types. Each subscription wraps the event payload in a PayloadMessage
 * under a fixed topic and passes it to ISignalRMessageSender, which broadcasts it to all clients.
 * Events published before Register runs are not forwarded.
 */
using Flash.DataModel.EventArguments;
using Flash.DataModel.Modules;
using Flash.Features.Business.Maintenance.SelfTesting.Abstractions.Bus;
using Flash.Infrastructure.Messaging.Abstractions.Deprecated;
using Flash.Infrastructure.SignalRMessaging.Abstractions;
using Flash.Infrastructure.SignalRMessaging.Abstractions.Models;
using Redbus.Events;

namespace SignalRMessaging.Core
{
    public class SignalRWebSocketRegistration : ISignalRWebSocketRegistrations
    {
        private readonly ISignalRMessageSender _sender;

        public SignalRWebSocketRegistration(ISignalRMessageSender sender)
        {
            _sender = sender;
        }

        public void Register()
        {
            // Drawer topics are literal strings that differ from the payload type names. For
            // example, clients see DrawerOperationStarted for an EjectRetractStartedResponse.
            RedbusMessageBus.Instance.EventBus.Subscribe<PayloadEvent<EjectRetractStartedResponse>>(p => _sender.Send(new PayloadMessage<EjectRetractStartedResponse>("DrawerOperationStarted", p.Payload)));

            RedbusMessageBus.Instance.EventBus.Subscribe<PayloadEvent<EjectRetractCompletedResponse>>(p => _sender.Send(new PayloadMessage<EjectRetractCompletedResponse>("DrawerOperationCompleted", p.Payload)));

            RedbusMessageBus.Instance.EventBus.Subscribe<PayloadEvent<HomeStartedResponse>>(p => _sender.Send(new PayloadMessage<HomeStartedResponse>("DrawerHomeOperationStarted", p.Payload)));

            RedbusMessageBus.Instance.EventBus.Subscribe<PayloadEvent<HomeCompletedResponse>>(p => _sender.Send(new PayloadMessage<HomeCompletedResponse>("DrawerHomeOperationCompleted", p.Payload)));

            // nameof yields the member name itself, so the topic string equals the
            // CommunicationTopic member name, here OnDownloadSupportPackageStartEnd.
            RedbusMessageBus.Instance.EventBus.Subscribe<PayloadEvent<SupportPackageEventArgs>>(p => _sender.Send(new PayloadMessage<SupportPackageEventArgs>(nameof(CommunicationTopic.OnDownloadSupportPackageStartEnd), p.Payload)));

            // Any ServiceResponse published on the bus reaches clients under the generic
            // GeneralErrorOrWarningMessage topic.
            RedbusMessageBus.Instance.EventBus.Subscribe<PayloadEvent<Flash.Common.ServiceResponse.ServiceResponse>>(p => _sender.Send(new PayloadMessage<Flash.Common.ServiceResponse.ServiceResponse>("GeneralErrorOrWarningMessage", p.Payload)));

            RedbusMessageBus.Instance.EventBus.Subscribe<PayloadEvent<InstrumentTestReportEventArgs>>(p => _sender.Send(new PayloadMessage<InstrumentTestReportEventArgs>(nameof(CommunicationTopic.InstrumentTestReport), p.Payload)));

            RedbusMessageBus.Instance.EventBus.Subscribe<PayloadEvent<ScanBarcodeOperation>>(p => _sender.Send(new PayloadMessage<ScanBarcodeOperation>(nameof(CommunicationTopic.ScanBarcodeOperation), p.Payload)));

            RedbusMessageBus.Instance.EventBus.Subscribe<PayloadEvent<CertificateStatusEventArgs>>(p => _sender.Send(new PayloadMessage<CertificateStatusEventArgs>(nameof(CommunicationTopic.CertificateStatusReceived), p.Payload)));

            // This receives the rebooting flag that FlashHub publishes on connect and during
            // shutdown.
            RedbusMessageBus.Instance.EventBus.Subscribe<PayloadEvent<InstrumentIsRebootingEventArgs>>(p => _sender.Send(new PayloadMessage<InstrumentIsRebootingEventArgs>(nameof(CommunicationTopic.SetInstrumentIsRebooting), p.Payload)));

            // This receives the remote-connection value that FlashHub publishes for each new
            // client.
            RedbusMessageBus.Instance.EventBus.Subscribe<PayloadEvent<InstrumentRemoteConnectionEventArgs>>(p => _sender.Send(new PayloadMessage<InstrumentRemoteConnectionEventArgs>(nameof(CommunicationTopic.SetInstrumentRemoteConnection), p.Payload)));
        }
    }
}
