/*
 * A MediatR request carrying one of four event kinds, which the mediator routes to a handler that
 * logs the event's name.
 */
using MediatR;

namespace Flash.Features.Business.HumanMachineInterfaces.Abstractions.Audio.Bus
{
    public enum AudioEvent
    {
        Beep,
        Error,
        ActionAborted,
        RunCompleted
    }

    /// <summary>
    /// Asks for the sound of an event.
    /// </summary>
    public sealed class AudioEventRequest : IRequest
    {
        public AudioEventRequest(AudioEvent audioEvent)
        {
            AudioEvent = audioEvent;
        }

        public AudioEvent AudioEvent { get; }
    }
}
