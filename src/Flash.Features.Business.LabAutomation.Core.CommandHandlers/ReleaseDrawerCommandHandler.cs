/*
 * Handles a lab automation command that releases a drawer's external booking and answers whether a
 * drawer was released. Handle passes the request to TryRelease, which looks up the drawer by name
 * through DrawerHelper and calls ReleaseExternalBooking on it. A drawer that is found gets a
 * DrawerReleasedAcknowledge that holds the serialized drawer name. A name that matches no drawer
 * gets a DrawerNotReleasedAcknowledge with no data.
 */
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.Modules;
using Flash.DataModel.Tasks;
using Flash.Features.Business.LabAutomation.Abstractions;
using Flash.Features.Business.LabAutomation.Abstractions.Commands;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.ReleaseDrawer;
using Flash.Features.Business.PlateProcessing.Operator.Commands;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Module.Drawer;
using Flash.Utils.Serialization.Json;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.LabAutomation.Core.CommandHandlers
{
    /// <summary>
    /// 1. Reception of drawer release command
    /// 2. Release reception drawer.
    /// </summary>
    public sealed class ReleaseDrawerCommandHandler :
        IMessageWithResponseHandler<ReleaseDrawerCommandPayload, AcknowledgeBase>
    {
        private readonly IDrawerModule[] _drawers;
        private readonly IJsonConverter _jsonConverter;
        private readonly ICSWLogger _logger;

        public ReleaseDrawerCommandHandler(
            IHardwareInfo hardwareInfo,
            IJsonConverter jsonConverter,
            ICSWLogger logger
        )
        {
            _drawers = hardwareInfo.DrawerModules;
            _jsonConverter = jsonConverter;
            _logger = logger;
        }

        /// <summary>
        /// Nothing is awaited here, so the whole method runs synchronously despite its async
        /// signature.
        /// </summary>
        public async Task<AcknowledgeBase?> Handle(ReleaseDrawerCommandPayload request, CancellationToken cancellationToken)
        {
            if (TryRelease(request))
            {
                var serializedEventDataDrawerReleased = _jsonConverter.SerializeObject(new { DrawerName = request.DrawerName });
                return new DrawerReleasedAcknowledge(serializedEventDataDrawerReleased);
            }

            _logger.LogInfo(Constant.HandlerLogPrefix(request) + $" done: No drawer released.");
            return new DrawerNotReleasedAcknowledge();
        }

        /// <summary>
        /// Returns true as soon as a module is found and its booking is released. It gives no
        /// separate result for a drawer that had no booking to release.
        /// </summary>
        private bool TryRelease(ReleaseDrawerCommandPayload request)
        {
            // How the name is matched is decided by DrawerHelper.GetDrawerModule; a null result is
            // the only path to the not-released reply.
            var targetDrawerModule = DrawerHelper.GetDrawerModule(request.DrawerName, _drawers);
            if (targetDrawerModule == null)
            {
                return false;
            }

            // The release happens before the log line, so the logged CurrentState is read after
            // the booking is released.
            targetDrawerModule?.ReleaseExternalBooking();

            _logger.LogInfo($"{Constant.HandlerLogPrefix(request)}: drawer selected name: {targetDrawerModule?.Name}, CurrentState: {targetDrawerModule?.CurrentState}");

            return true;
        }
    }
}
