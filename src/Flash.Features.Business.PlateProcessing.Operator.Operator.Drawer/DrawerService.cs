/*
 * Runs each drawer request by calling the command handler while holding the hardware modules lock,
 * then waits for the returned task after releasing the lock, so the lock is held only while the
 * request is checked and started, not for the whole drawer move. When the handler reports that an
 * eject or retract was started, an audit entry is written and a started event is published while
 * the lock is still held. The handler is created here from the injected services, with the
 * NormalOperator as its command notifier.
 */
using Flash.Utils.Audit;

using Flash.Common.ServiceResponse;
using Flash.DataModel.AuditTrail;
using Flash.DataModel.AuditTrail.Helper;
using Flash.DataModel.Modules;
using Flash.DataModel.Modules.Helpers;
using Flash.Features.LowLevel.AuditTrail.Abstractions;
using Flash.Features.Business.PlateProcessing.Operator.Operator.Controllers;


using Flash.Module.Drawer;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Storages.PlateStore.Abstractions;
using Flash.Features.Business.PlateProcessing.Operator.Operator.State;
using Flash.DataModel.Modules.ModuleStates;
using Flash.Module.Common;
using Flash.Common.ModuleCommunicationManager;


using Flash.Infrastructure.Messaging.Abstractions.Deprecated;
using Talbetra.Flash.Common.Logger;
using Microsoft.Extensions.Caching.Memory;

namespace Flash.Features.Business.PlateProcessing.Operator.Operator.Drawer;

internal sealed class DrawerService : IDrawerService
{
    private readonly IHardwareInfo _hardwareInfo;
    private readonly IAuditTrailService _auditTrailService;
    private readonly IMemoryCache _memoryCache;
    private readonly ICSWLogger _logger; 

    private readonly DrawerCommandHandler _drawerCommandHandler;

    public DrawerService(
       NormalOperator normalOperator,
        IBarcodesTracker barcodesTracker,
        ICommandsContainer commandsContainer,
        IHardwareInfo hardwareInfo,
        IAuditTrailService auditTrailService,
        IMemoryCache memoryCache,
        ICSWLogger logger)
    {
        _hardwareInfo = hardwareInfo;
        _auditTrailService = auditTrailService;
        _memoryCache = memoryCache;
        _logger = logger; 

        _drawerCommandHandler = new DrawerCommandHandler(commandsContainer, normalOperator, barcodesTracker, hardwareInfo, _logger);
    }

    public EjectRetractCompletedResponse EjectOrRetractDrawer(IDrawerModule drawer, string performedBy)
    {
        _logger.LogDebug($"{drawer.ID}");

        EjectRetractCompletedResponse? response;

        Task<EjectRetractCompletedResponse> task;
        using (_hardwareInfo.ModulesLock.Lock())
        {
            _logger.LogDebug($"{drawer.ID},entering lock");

            // currentState is non-null only when a retract or eject was actually started, so
            // refused or ignored requests are neither audited nor announced.
            task = _drawerCommandHandler.EjectOrRetractDrawer(drawer.ID, out DrawerModuleState? currentState);
            if (currentState != null)
            {
                OnDrawerTaskEvaluated(drawer.ID, currentState, performedBy);
            }
        }

        _logger.LogDebug($"{drawer.ID},exiting lock");

        // Blocks the calling thread until the drawer command finishes; if the task faults, the
        // error surfaces here wrapped in an AggregateException.
        response = task.Result;
        _logger.LogDebug($"Response = {response.Status}.");

        return response;
    }

    public HomeCompletedResponse HomeDrawer(IDrawerModule drawer)
    {
        _logger.LogDebug($"{drawer.ID}");
        Task<HomeCompletedResponse> task;

        using (_hardwareInfo.ModulesLock.Lock())
        {
            _logger.LogDebug($"{drawer.ID},entering lock");
            task = _drawerCommandHandler.HomeDrawer(drawer.ID);
        }
        _logger.LogDebug($"{drawer.ID},exiting lock");

       // Blocks until the home command finishes, after the lock has been released.
       return task.Result;
    }

    private void OnDrawerTaskEvaluated(int drawerId, DrawerModuleState? currentState, string performedBy)
    {
        var matchingDrawer = _hardwareInfo.DrawerModules.SingleOrDefault(x => x.ID == drawerId);
        // A drawer counts as found only if it exists and has a non-null name; otherwise nothing is
        // audited or published.
        var serviceResponseCode = matchingDrawer?.Name != null ? ServiceResponseCode.Ok : ServiceResponseCode.DrawerNotFound;

        if (serviceResponseCode == ServiceResponseCode.Ok)
        {
            if (currentState != null)
            {
                var drawerState = DrawerModuleStateConverter.ConvertToDrawerState(currentState.Value);

                // States that convert to NA are not audited, but the started event below is still
                // published.
                if (drawerState != DrawerState.NA)
                {
                    // The source is Ui only when the cache holds that key with the value true; a
                    // missing entry or false gives NA.
                    var source =
                        _memoryCache.TryGetValue("CswButtonDrawerPressedOnUi", out bool isButtonPressed) && isButtonPressed
                        ? DrawerButtonSourceAction.Ui
                        : DrawerButtonSourceAction.NA;

                    _auditTrailService.AuditDrawer(source, drawerState, matchingDrawer.Name, performedBy);
                }
            }

            var response = new EjectRetractStartedResponse(matchingDrawer?.Name, serviceResponseCode, currentState);

            // Sends the drawer name, status and reported state through the shared message bus
            // singleton.
            RedbusMessageBus.Instance.EventBus.Publish(new Redbus.Events.PayloadEvent<EjectRetractStartedResponse>(response));
        }
    }
}
