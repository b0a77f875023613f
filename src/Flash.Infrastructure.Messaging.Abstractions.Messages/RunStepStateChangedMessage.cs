using MediatR;

namespace Flash.Infrastructure.Messaging.Abstractions.Messages
{
    /// <summary>
    /// Published when a run step of a plate changes state.
    /// </summary>
    public class RunStepStateChangedMessage<T> : INotification
    {
        public RunStepStateChangedMessage(T data)
        {
            Data = data;
        }

        public T Data { get; }
    }
}
