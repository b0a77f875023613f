/*
 * Reports a manual drawer closing to the lab automation service as an unsolicited event, then
 * marks the matching drawer module as notified. Handle serializes an object that holds only the
 * drawer name, wraps it in a ClosedDrawerManuallyAcknowledge and awaits
 * ReportUnsolicitedEventAsync before it logs or touches any drawer. If the report call throws, the
 * drawer is not marked.
 */
using Flash.Features.Business.LabAutomation.Abstractions;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.CloseDrawerManually;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Module.Drawer;
using Flash.Utils.Serialization.Json;
using Talbetra.Flash.Common.Logger;
using Flash.Common.Services.HardwareInfo.Abstractions;

namespace Flash.Features.Business.LabAutomation.Core.CommandHandlers
{
    public sealed class CloseDrawerManuallyCommandHandler : IMessageRequestHandler<CloseDrawerManuallyPayload>
    {
        private readonly ILabAutomationApiService _labAutomationApiService;
        private readonly IJsonConverter _jsonConverter;
        private readonly ICSWLogger _logger;
        private readonly string _eventType;
        private readonly IDrawerModule[] _drawers;

        public CloseDrawerManuallyCommandHandler(
            ILabAutomationApiService labAutomationApiService,
            IJsonConverter jsonConverter,
            IHardwareInfo hardwareInfo,
            ICSWLogger logger)
        {
            _labAutomationApiService = labAutomationApiService;
            _jsonConverter = jsonConverter;
            _logger = logger;
            // Fixed event name, used here only to build the log prefix.
            _eventType = "DRAWER_CLOSED_MANUALLY";
            _drawers = hardwareInfo.DrawerModules;
        }

        public async Task Handle(CloseDrawerManuallyPayload request, CancellationToken cancellationToken)
        {
            var serializedEventDataDrawerClosedManually = _jsonConverter.SerializeObject(new { DrawerName = request.DrawerName });
            var acknowledge = new ClosedDrawerManuallyAcknowledge(serializedEventDataDrawerClosedManually);
            await _labAutomationApiService.ReportUnsolicitedEventAsync(acknowledge);

            _logger.LogInfo(Constant.HandlerLogPrefix(_eventType) + " done.");

            // SingleOrDefault gives null when no drawer carries the name, and the null-conditional
            // call then skips the marking; two drawers with the same name would make it throw.
            var drawer = _drawers.SingleOrDefault(c => c.Name == request.DrawerName);
            drawer?.SetAsNotifiedAfterBookRelease();
        }
    }
}
