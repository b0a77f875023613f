// Stand-in for the Redbus package (not served by any registry here): an in-process
// publish/subscribe bus with only the members Flash calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Redbus.Events;
using Redbus.Interfaces;

namespace Redbus
{
    public class EventBus : IEventBus
    {
        private readonly object _lock = new object();
        private readonly Dictionary<Type, List<Subscription>> _subscriptions = new Dictionary<Type, List<Subscription>>();

        public SubscriptionToken Subscribe<TEvent>(Action<TEvent> action) where TEvent : EventBase
        {
            var token = new SubscriptionToken(typeof(TEvent));
            lock (_lock)
            {
                if (!_subscriptions.TryGetValue(typeof(TEvent), out var list))
                {
                    _subscriptions[typeof(TEvent)] = list = new List<Subscription>();
                }

                list.Add(new Subscription(token, e => action((TEvent)e)));
            }

            return token;
        }

        public void Unsubscribe(SubscriptionToken token)
        {
            lock (_lock)
            {
                if (_subscriptions.TryGetValue(token.EventType, out var list))
                {
                    list.RemoveAll(s => s.Token == token);
                }
            }
        }

        public void Publish<TEvent>(TEvent eventItem) where TEvent : EventBase
        {
            List<Subscription> targets;
            lock (_lock)
            {
                targets = _subscriptions.TryGetValue(typeof(TEvent), out var list) ? list.ToList() : new List<Subscription>();
            }

            foreach (var subscription in targets)
            {
                subscription.Action(eventItem);
            }
        }

        public Task PublishAsync<TEvent>(TEvent eventItem) where TEvent : EventBase
        {
            return Task.Run(() => Publish(eventItem));
        }

        private sealed class Subscription
        {
            public Subscription(SubscriptionToken token, Action<EventBase> action)
            {
                Token = token;
                Action = action;
            }

            public SubscriptionToken Token { get; }

            public Action<EventBase> Action { get; }
        }
    }
}
