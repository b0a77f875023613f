using System.Threading;
using System.Threading.Tasks;
using Flash.Features.Business.HumanMachineInterfaces.Abstractions.Audio.Bus;
using MediatR;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.HumanMachineInterfaces.Core
{
    /// <summary>
    /// The sound of an event. The instrument's settings name no sound device, so the event goes to the log.
    /// </summary>
    public sealed class AudioEventRequestHandler : IRequestHandler<AudioEventRequest>
    {
        private readonly ICSWLogger _logger;

        public AudioEventRequestHandler(ICSWLogger logger)
        {
            _logger = logger;
        }

        public Task Handle(AudioEventRequest request, CancellationToken cancellationToken)
        {
            _logger.LogInfo($"Audio event: {request.AudioEvent}");
            return Task.CompletedTask;
        }
    }
}
