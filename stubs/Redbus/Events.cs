// Stand-in for the Redbus package: the event base and the payload event Flash publishes.
namespace Redbus.Events
{
    public abstract class EventBase
    {
    }

    public class PayloadEvent<T> : EventBase
    {
        public PayloadEvent(T payload)
        {
            Payload = payload;
        }

        public T Payload { get; }
    }
}
