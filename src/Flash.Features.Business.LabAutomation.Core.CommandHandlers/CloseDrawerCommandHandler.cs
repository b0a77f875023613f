/*
 * Retracts a drawer that was booked externally and replies with an acknowledge. Handle finds the
 * drawer by name and lets CanClose turn an unknown name, a missing booking or an already retracted
 * drawer into an immediate reply. Otherwise it asks the drawer service to eject or retract the
 * drawer. It then polls until the drawer is idle retracted and the barcode scanner has been booked
 * and released again. Only then does it answer: a retract result is published on the event bus
 * with a closed acknowledge, or an UNKNOWN_ISSUE reply is sent.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.Modules;
using Flash.Features.Business.LabAutomation.Abstractions.Commands;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.CloseDrawer;
using Flash.Features.Business.LabAutomation.Core.Workers;
using Flash.Features.Business.PlateProcessing.Operator.Operator.Drawer;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Infrastructure.Messaging.Abstractions.Deprecated;
using Flash.Module.BarcodeScanner.Abstractions;
using Flash.Module.Drawer;
using Flash.Utils.Serialization.Json;
using Talbetra.Flash.Common.Logger;
using Redbus.Events;

namespace Flash.Features.Business.LabAutomation.Core.CommandHandlers;

public sealed class CloseDrawerCommandHandler : IMessageWithResponseHandler<CloseDrawerCommandPayload, AcknowledgeBase>
{
    private readonly IDrawerModule[] _drawers;
    private readonly IBarcodeScannerModule _barcodeScanner;
    private readonly IDrawerService _drawerService;
    private readonly IJsonConverter _jsonConverter;
    private readonly ICSWLogger _logger;

    public CloseDrawerCommandHandler(
        IHardwareInfo hardwareInfo,
        IDrawerService drawerService,
        IJsonConverter jsonConverter,
        ICSWLogger logger)
    {
        _drawers = hardwareInfo.DrawerModules;
        // The scanner is only read, through its Booked flag, to tell when the scan after a retract
        // starts and ends.
        _barcodeScanner = hardwareInfo.BarcodeScannerModule;
        _drawerService = drawerService;
        _jsonConverter = jsonConverter;
        _logger = logger;
    }

    public async Task<AcknowledgeBase?> Handle(CloseDrawerCommandPayload request, CancellationToken cancellationToken)
    {
        // SingleOrDefault yields null for an unknown name, which CanClose reports, and throws if
        // two drawers share the name.
        var targetDrawer = _drawers.SingleOrDefault(dw => dw.Name == request.DrawerName);
        if (!CanClose(request, targetDrawer, out AcknowledgeBase? responseOnFail))
        {
            return responseOnFail;
        }

        var response = CloseDrawer(request, targetDrawer!);

        // The response state is judged only after the waits; a TimeoutException or cancellation
        // from any wait leaves Handle without an acknowledge.
        await WaitUntilDrawerIsClosedAndPlatesScanned(request, cancellationToken, targetDrawer!);
        // ClosedNoCarrier is the only response state counted as success; any other state gets the
        // UNKNOWN_ISSUE reply with the status and state in its details.
        if (response.State == DrawerModuleState.ClosedNoCarrier)
        {
            _logger.LogInfo($"{Constant.HandlerLogPrefix(request)} done: drawer name: " +
                            $"{targetDrawer!.Name} is retracted !!!");

            RedbusMessageBus.Instance.EventBus.PublishAsync(new PayloadEvent<EjectRetractCompletedResponse>(response));
            var serializedEventDataDrawerClosed = _jsonConverter.SerializeObject(new { drawer_name = targetDrawer!.Name });
            return new DrawerClosedAcknowledge(serializedEventDataDrawerClosed);
        }

        _logger.LogInfo($"{Constant.HandlerLogPrefix(request)} done: unknown issue");
        var serializedEventDataDrawerNotClosed = _jsonConverter.SerializeObject(new
        {
            drawer_name = targetDrawer!.Name,
            reason_code = "UNKNOWN_ISSUE",
            details = $"Drawer status: {response.Status}, state: {response.State}"
        });

        return new DrawerNotClosedAcknowledge(serializedEventDataDrawerNotClosed);
    }

    private async Task WaitUntilDrawerIsClosedAndPlatesScanned(CloseDrawerCommandPayload request,
        CancellationToken cancellationToken, IDrawerModule targetDrawer)
    {
        // One timer ticking every 500 ms serves all three waits, each with its own one-minute
        // limit, so the whole wait can last about three minutes.
        using var timer = new WaitUntilDone(TimeSpan.FromMilliseconds(500), cancellationToken);
        await timer.Wait(() => targetDrawer.CurrentState == DrawerModuleState.IdleRetracted, TimeSpan.FromMinutes(1));
        // Waiting for Booked to turn true and then false again observes a full scan cycle;
        // checking only the second condition could pass before the scan starts.
        await timer.Wait(() => _barcodeScanner.Booked, TimeSpan.FromMinutes(1));
        await timer.Wait(() => !_barcodeScanner.Booked, TimeSpan.FromMinutes(1));

        _logger.LogDebug($"{Constant.HandlerLogPrefix(request)} Drawer Closed");
    }

    /// <summary>
    /// Returns true only when the drawer exists, is externally booked and is not already retracted;
    /// otherwise responseOnFail holds the acknowledge Handle returns.
    /// </summary>
    private bool CanClose(CloseDrawerCommandPayload request, IDrawerModule? targetDrawer,
        out AcknowledgeBase? responseOnFail)
    {
        responseOnFail = null;
        if (targetDrawer is null)
        {
            _logger.LogInfo("LabAutomation - OpenDrawer null");
            var serializedEventDataDrawerNotClosedInvalidId = _jsonConverter.SerializeObject(new
                { drawer_name = request.DrawerName, reason_code = "INVALID_MODULE_ID" });
            responseOnFail = new DrawerNotClosedAcknowledge(serializedEventDataDrawerNotClosedInvalidId);
            return false;
        }

        if (!targetDrawer.IsExternallyBooked)
        {
            _logger.LogInfo(
                $"{Constant.HandlerLogPrefix(request)} done: drawer not booked by RoboApi");
            var serializedEventDataDrawerNotClosedNotBooked = _jsonConverter.SerializeObject(new
                { drawer_name = request.DrawerName, reason_code = "NO_ACTIVE_BOOKING" });
            responseOnFail = new DrawerNotClosedAcknowledge(serializedEventDataDrawerNotClosedNotBooked);
            return false;
        }

        // An already retracted drawer also stops the close, but its reply is a closed acknowledge,
        // not a failure.
        if (targetDrawer.CurrentState == DrawerModuleState.IdleRetracted)
        {
            _logger.LogInfo($"{Constant.HandlerLogPrefix(request)} done: is already retracted");
            var serializedEventDataDrawerClosed = _jsonConverter.SerializeObject(new { drawer_name = request.DrawerName });
            responseOnFail = new DrawerClosedAcknowledge(serializedEventDataDrawerClosed);
            return false;
        }

        return true;
    }

    private EjectRetractCompletedResponse CloseDrawer(CloseDrawerCommandPayload request, IDrawerModule targetDrawer)
    {
        _logger.LogDebug($"{Constant.HandlerLogPrefix(request)}: begin closing a drawer name: " +
                         $"{targetDrawer.Name} ");
        // The state of this response is what Handle tests for ClosedNoCarrier once the waits
        // finish.
        var response = _drawerService.EjectOrRetractDrawer(targetDrawer, "Lab Automation");
        _logger.LogDebug(
            $"{Constant.HandlerLogPrefix(request)}: finished closing a drawer name: {targetDrawer.Name}, response: {response.State} ");
        return response;
    }
}
