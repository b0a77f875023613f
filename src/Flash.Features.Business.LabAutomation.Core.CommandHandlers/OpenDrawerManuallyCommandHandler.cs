/*
 * Reports a manual drawer opening to the lab automation service as an unsolicited event, then
 * marks the matching drawer module as notified. The drawer name is serialized into an
 * OpenedDrawerManuallyAcknowledge, and the report is awaited before the log and the drawer lookup.
 * If the report throws, no drawer is marked.
 */
using Flash.Features.Business.LabAutomation.Abstractions;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.OpenDrawerManually;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Module.Drawer;
using Flash.Utils.Serialization.Json;
using Talbetra.Flash.Common.Logger;
using Flash.Common.Services.HardwareInfo.Abstractions;

namespace Flash.Features.Business.LabAutomation.Core.CommandHandlers
{
    public sealed class OpenDrawerManuallyCommandHandler : IMessageRequestHandler<OpenDrawerManuallyPayload>
    {
        private readonly ILabAutomationApiService _labAutomationApiService;
        private readonly IJsonConverter _jsonConverter;
        private readonly ICSWLogger _logger;
        private readonly string _eventType;
        private readonly IDrawerModule[] _drawers;

        public OpenDrawerManuallyCommandHandler(
            ILabAutomationApiService labAutomationApiService,
            IJsonConverter jsonConverter,
            IHardwareInfo hardwareInfo,
            ICSWLogger logger)
        {
            _labAutomationApiService = labAutomationApiService;
            _jsonConverter = jsonConverter;
            _logger = logger;
            // Fixed event name, used here only to build the log prefix.
            _eventType = "DRAWER_OPENED_MANUALLY";
            _drawers = hardwareInfo.DrawerModules;
        }

        public async Task Handle(OpenDrawerManuallyPayload request, CancellationToken cancellationToken)
        {
            var serializedEventDataDrawerOpenedManually = _jsonConverter.SerializeObject(new { DrawerName = request.DrawerName });
            var acknowledge = new OpenedDrawerManuallyAcknowledge(serializedEventDataDrawerOpenedManually);
            await _labAutomationApiService.ReportUnsolicitedEventAsync(acknowledge);

            _logger.LogInfo(Constant.HandlerLogPrefix(_eventType) + " done.");

            // SingleOrDefault gives null when no drawer carries the name, and the null-conditional
            // call then skips the marking; two drawers with the same name would make it throw.
            var drawer = _drawers.SingleOrDefault(c => c.Name == request.DrawerName);
            drawer?.SetAsNotifiedAfterBookRelease();
        }
    }
}
