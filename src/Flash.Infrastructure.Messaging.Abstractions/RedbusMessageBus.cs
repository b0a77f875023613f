using Redbus;
using Redbus.Interfaces;

namespace Flash.Infrastructure.Messaging.Abstractions.Deprecated
{
    /// <summary>
    /// The process-wide Redbus event bus, kept for the callers that still publish through it.
    /// </summary>
    public sealed class RedbusMessageBus
    {
        private RedbusMessageBus()
        {
        }

        public static RedbusMessageBus Instance { get; } = new RedbusMessageBus();

        public IEventBus EventBus { get; } = new EventBus();
    }
}
