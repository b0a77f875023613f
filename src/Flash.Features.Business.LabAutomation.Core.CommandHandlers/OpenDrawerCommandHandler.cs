/*
 * Handles a lab automation command to open a drawer and answers with an acknowledgement that
 * describes the outcome. Handle finds the drawer by name and runs the precondition checks in
 * CanOpen, which can supply an early reply. If those pass, it waits for the other drawer to
 * retract when that drawer is ejected, and only then asks the drawer service to move the target.
 * The status and state that come back choose the reply: a busy drawer gets no acknowledgement,
 * OpenedNoCarrier publishes the response and reports the drawer opened with its free slots, and
 * anything else reports it not opened with UNKNOWN_ISSUE.
 */
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.Modules;
using Flash.DataModel.Tasks;
using Flash.Features.Business.LabAutomation.Abstractions;
using Flash.Features.Business.LabAutomation.Abstractions.Commands;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.OpenDrawer;
using Flash.Features.Business.LabAutomation.Core.Workers;
using Flash.Features.Business.PlateProcessing.Operator.Commands;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Infrastructure.Messaging.Abstractions.Deprecated;
using Flash.Module.Drawer;
using Flash.Utils.Serialization.Json;
using Talbetra.Flash.Common.Logger;
using Flash.Features.Business.PlateProcessing.Operator.Operator.Drawer;

namespace Flash.Features.Business.LabAutomation.Core.CommandHandlers
{
    /// <summary>
    /// 1. Reception of drawer open command
    /// 2. attempts to open the reception drawer.
    /// </summary>
    public sealed class OpenDrawerCommandHandler :
        IMessageWithResponseHandler<OpenDrawerCommandPayload, AcknowledgeBase>
    {
        /// <summary>
        /// Every drawer module. It is used to find the target by name, to find the other drawer,
        /// and to count free slots for opened replies.
        /// </summary>
        private readonly IDrawerModule[] _drawers;
        /// <summary>
        /// Hand module, checked in CanOpen so that no drawer opens while a running protocol command
        /// has the hand booked.
        /// </summary>
        private readonly Flash.Module.Hand.IHandModule _hand;
        private readonly IDrawerService _drawerService;
        private readonly IJsonConverter _jsonConverter;
        private readonly ICSWLogger _logger;

        public OpenDrawerCommandHandler(
            IHardwareInfo hardwareInfo,
            IDrawerService drawerService,
            IJsonConverter jsonConverter,
            ICSWLogger logger
        )
        {
            _drawers = hardwareInfo.DrawerModules;
            _hand = hardwareInfo.HandModule;
            _drawerService = drawerService;
            _jsonConverter = jsonConverter;
            _logger = logger;
        }

        public async Task<AcknowledgeBase?> Handle(OpenDrawerCommandPayload request, CancellationToken cancellationToken)
        {
            // Null when the name is unknown; CanOpen rejects that case, which is why later uses
            // take the null-forgiving operator.
            var targetDrawer = _drawers.SingleOrDefault(dw => dw.Name == request.DrawerName);
            // On false, CanOpen's responseOnFail is returned as is. It is null in the hand-busy
            // case, so that caller gets no acknowledgement.
            if (CanOpen(request, targetDrawer, out var responseOnFail) == false)
            {
                return responseOnFail;
            }

            // Done before the drawer service is called, so the target is not moved while the other
            // drawer is still ejected; it returns at once unless that drawer is IdleEjected.
            await WaitUntilSecondDrawerIsClosed(request, cancellationToken);

            var response = OpenDrawer(request, targetDrawer!);

            // WorkInProgress and InvalidOperationDrawerNotDone both mean the drawer is still busy,
            // so no acknowledgement is returned and the log marks it for a later attempt.
            switch (response.Status)
            {
                case ServiceResponseCode.WorkInProgress:
                case ServiceResponseCode.InvalidOperationDrawerNotDone:
                {
                    _logger.LogInfo(Constant.HandlerLogPrefix(request) + $" done: drawer name: {targetDrawer!.Name} still busy. Wait for next attempt.");
                    return null!;
                }
            }

            // Only OpenedNoCarrier counts as a successful open. Every other state, whatever the
            // status, falls through to the not-opened reply.
            if (response.State == DrawerModuleState.OpenedNoCarrier)
            {
                _logger.LogInfo(Constant.HandlerLogPrefix(request) + $" done: drawer name: {targetDrawer!.Name} is ejected !!! ");
                // The raw service response is published on the Redbus event bus as a PayloadEvent
                // before the opened reply is built.
                RedbusMessageBus.Instance.EventBus.PublishAsync(new Redbus.Events.PayloadEvent<EjectRetractCompletedResponse>(response));
                var serializedEventDataDrawerOpened = _jsonConverter.SerializeObject(
                    new
                    {
                        DrawerName = targetDrawer.Name,
                        FreeSlots = DrawerHelper.GetDrawersFreeSlots(_drawers),
                    }
                );

                return new DrawerOpenedAcknowledge(serializedEventDataDrawerOpened);
            }

            // Any other status and state combination ends here. Both values go into the message so
            // the receiver can see what the drawer reported.
            _logger.LogInfo(Constant.HandlerLogPrefix(request) + $" done: drawer name: {targetDrawer!.Name} unknown issue ");
            var serializedEventDataDrawerNotOpened = _jsonConverter.SerializeObject(
                new
                {
                    DrawerName = targetDrawer.Name,
                    Reason = "UNKNOWN_ISSUE",
                    Message = $"Drawer status: {response.Status}, state: {response.State}",
                }
            );

            return new DrawerNotOpenedAcknowledge(serializedEventDataDrawerNotOpened);
        }

        /// <summary>
        /// Wraps one drawer service call in debug logs, with "Lab Automation" passed as the
        /// requester, and returns the service response unchanged.
        /// </summary>
        private EjectRetractCompletedResponse OpenDrawer(OpenDrawerCommandPayload request, IDrawerModule targetDrawer)
        {
            _logger.LogDebug(Constant.HandlerLogPrefix(request) + $": begin opening a drawer name: {targetDrawer!.Name} ");

            var response = _drawerService.EjectOrRetractDrawer(targetDrawer, "Lab Automation");

            _logger.LogDebug($"{Constant.HandlerLogPrefix(request)}: finished opening a drawer name: {targetDrawer.Name}, response: {response.State} ");

            return response;
        }

        /// <summary>
        /// Takes the first drawer whose name differs from the requested one, so with more than two
        /// drawers only one other drawer is checked.
        /// </summary>
        private async Task WaitUntilSecondDrawerIsClosed(OpenDrawerCommandPayload request, CancellationToken cancellationToken)
        {
            var otherDrawer = _drawers.FirstOrDefault(c => c.Name != request.DrawerName);
            _logger.LogInfo($"{Constant.HandlerLogPrefix(request)}: otherDrawer: {otherDrawer?.Name}, currentState: {otherDrawer?.CurrentState}");

            if (otherDrawer != null && otherDrawer.CurrentState == DrawerModuleState.IdleEjected)
            {
                // The helper gets a 15 second span and the request's cancellation token, and the
                // using declaration disposes it when the method returns; Wait gets the retract
                // condition and a 5 minute span.
                using var timer = new WaitUntilDone(TimeSpan.FromSeconds(15), cancellationToken);
                await timer.Wait(() => otherDrawer.CurrentState == DrawerModuleState.IdleRetracted, TimeSpan.FromMinutes(5));

                _logger.LogDebug(Constant.HandlerLogPrefix(request) + " Drawer Opened");
            }
        }

        /// <summary>
        /// The checks run in a fixed order and the first one that fails decides the result: unknown
        /// name, no external booking, already ejected, another booked drawer ejected while all
        /// drawers are booked, then hand busy. Every failure except the hand check puts a
        /// serialized reply in responseOnFail. The already-ejected case returns false with an
        /// opened reply, so the caller reports success without moving the drawer.
        /// </summary>
        private bool CanOpen(OpenDrawerCommandPayload request, IDrawerModule? drawer, out AcknowledgeBase? responseOnFail)
        {
            responseOnFail = null;
            if (drawer == null)
            {
                _logger.LogInfo(Constant.HandlerLogPrefix(request) + " done: drawer is null");
                var serializedEventDataDrawerNotOpened = _jsonConverter.SerializeObject(
                    new
                    {
                        DrawerName = request.DrawerName,
                        Reason = "INVALID_MODULE_ID",
                    });

                responseOnFail = new DrawerNotOpenedAcknowledge(serializedEventDataDrawerNotOpened);
                return false;
            }

            // This command may open a drawer only if the drawer holds an external booking.
            if (drawer.IsExternallyBooked == false)
            {
                _logger.LogInfo(Constant.HandlerLogPrefix(request) + " done: drawer not booked by RoboApi");
                var serializedEventDataDrawerNotOpened = _jsonConverter.SerializeObject(
                    new
                    {
                        DrawerName = drawer.Name,
                        Reason = "NO_ACTIVE_BOOKING"
                    });

                responseOnFail = new DrawerNotOpenedAcknowledge(serializedEventDataDrawerNotOpened);
                return false;
            }

            if (drawer.CurrentState == DrawerModuleState.IdleEjected)
            {
                _logger.LogInfo(Constant.HandlerLogPrefix(request) + " done: is already ejected ");
                var serializedEventDataDrawerOpened =
                    _jsonConverter.SerializeObject(
                        new
                        {
                            DrawerName = drawer.Name,
                            FreeSlots = DrawerHelper.GetDrawersFreeSlots(_drawers),
                        }
                    );

                responseOnFail = new DrawerOpenedAcknowledge(serializedEventDataDrawerOpened);
                return false;
            }

            // Example: drawers A and B are both externally booked and a request comes for A while
            // B is IdleEjected, so this is true and the next check rejects it. If B were not
            // booked, the open would go ahead and later wait for B to retract.
            var otherDrawerIsOpen = _drawers.Any(c => c.ID != drawer.ID && c is { IsExternallyBooked: true } && c.CurrentState == DrawerModuleState.IdleEjected);

            // Rejects only when every drawer is externally booked; another booked drawer being
            // ejected is not enough on its own.
            if (_drawers.All(c => c.IsExternallyBooked) && otherDrawerIsOpen)
            {
                _logger.LogInfo(Constant.HandlerLogPrefix(request) + " done: Lab Automation is trying to open another drawer when first one was opened also by command.");
                var serializedEventDataDrawerNotOpened = _jsonConverter.SerializeObject(
                    new
                    {
                        DrawerName = drawer.Name,
                        Reason = "OTHER_DRAWER_OPENED_BY_COMMAND"
                    });

                responseOnFail = new DrawerNotOpenedAcknowledge(serializedEventDataDrawerNotOpened);
                return false;
            }

            // Matches only when the hand's BookedBy is an INormalProtocolCommand whose
            // ProtocolTask is Running; a null hand or any other booking lets the open go on.
            if (_hand is { BookedBy: INormalProtocolCommand { ProtocolTask.State: TaskState.Running } })
            {
                _logger.LogInfo(Constant.HandlerLogPrefix(request) + " done: Drawer cannot be opened because hand is busy");
                responseOnFail = null;
                return false;
            }

            return true;
        }
    }
}
