/*
 * Event data pairing a message-bus topic with an untyped payload that handlers cast themselves.
 */
namespace Flash.DataModel.EventArguments;

public class MessageBusEventArgs : EventArgs
{
    public MessageBusEventArgs(string topic, object payload)
    {
        this.Topic = topic;
        this.Payload = payload;
    }

    public object Payload { get; }

    public string Topic { get; }
}
