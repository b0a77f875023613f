// Stand-in for the Redbus package: the bus interface and its subscription token.
using System;
using System.Threading.Tasks;
using Redbus.Events;

namespace Redbus.Interfaces
{
    public interface IEventBus
    {
        SubscriptionToken Subscribe<TEvent>(Action<TEvent> action) where TEvent : EventBase;

        void Unsubscribe(SubscriptionToken token);

        void Publish<TEvent>(TEvent eventItem) where TEvent : EventBase;

        Task PublishAsync<TEvent>(TEvent eventItem) where TEvent : EventBase;
    }

    public sealed class SubscriptionToken
    {
        public SubscriptionToken(Type eventType)
        {
            EventType = eventType;
        }

        public Type EventType { get; }
    }
}
