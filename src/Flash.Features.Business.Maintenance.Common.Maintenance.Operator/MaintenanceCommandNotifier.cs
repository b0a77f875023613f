/*
 * Sends maintenance progress updates by wrapping a value and its topic in a payload message for
 * the SignalR sender.
 */
using Flash.Infrastructure.SignalRMessaging.Abstractions;
using Flash.Infrastructure.SignalRMessaging.Abstractions.Models;

namespace Flash.Features.Business.Maintenance.Common.Maintenance.Operator
{
    public class MaintenanceCommandNotifier : IMaintenanceCommandNotifier
    {
        private readonly ISignalRMessageSender _sender;

        public MaintenanceCommandNotifier(ISignalRMessageSender sender)
        {
            _sender = sender;
        }

        /// <summary>
        /// The type argument sets the payload type, so obj is sent unchanged under its topic.
        /// </summary>
        public void ReportMaintenanceProgress<T>(string topic, T obj)
        {
            _sender.Send(new PayloadMessage<T>(topic, obj));
        }
    }
}
