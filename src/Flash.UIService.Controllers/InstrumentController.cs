/*
 * Exposes instrument endpoints over HTTP: plate presence in the primer and thermocyclers, device
 * and user info, feature configuration, and drawer home, eject and retract commands. Reads come
 * straight from IHardwareInfo and IFlashDeviceInfoCreator, while drawer commands find the drawer
 * by name in the hardware info and pass it to IDrawerService. Eject and retract run a chain of
 * guards, set a cache entry while the motor action runs, and report outcomes through both the
 * injected IMessageBus and the static Redbus EventBus.
 */
using Flash.DataModel.Modules;
using Flash.DataModel.Norvolio.Attributes;
using Flash.Features.Business.HumanMachineInterfaces.Abstractions.Audio.Bus;
using Flash.Features.Business.InternalReporting.Abstractions;
using Flash.Features.Business.LabAutomation.Abstractions;
using Flash.Features.Business.PlateProcessing.Operator.Operator.Drawer;
using MessageBus = Flash.Infrastructure.Messaging.Abstractions.Deprecated.RedbusMessageBus;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Norvolio.Enums.Permissions;
using Flash.DataModel.Service;
using Flash.Common.Services.LoggedUser.Abstractions;
using Talbetra.Flash.Common.Logger;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Redbus.Events;
using Flash.UIService.Controllers.Dtos;
using Flash.UIService.Extensions;
using Flash.Module.Drawer;
using Microsoft.Extensions.Caching.Memory;
using Flash.Features.Business.Maintenance.Calibration.Abstractions;
using ControllerBase = Flash.Common.ControllerBase.ControllerBase;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Utils;

namespace Flash.UIService.Controllers;

[ApiController]
[Route("api/[controller]")]
[NorvoLioAuthorization]
public class InstrumentController : ControllerBase
{
    /// <summary>
    /// Memory-cache key set to true for a UI eject or retract and removed after the completion
    /// event is published, so readers of the cache see it only while that command is in progress.
    /// </summary>
    private const string IsDrawerPressedKey = "CswButtonDrawerPressedOnUi";

    private readonly IMessageBus _messageBus;
    private readonly IMemoryCache _memoryCache;
    private readonly IHardwareInfo _hardwareInfo;
    private readonly IDrawerService _drawerService;
    private readonly ILoggedUserService _loggedUserService;
    private readonly IFlashDeviceInfoCreator _flashDeviceInfoCreator;
    private readonly ICalibrationStatusService _calibrationStatusService;

    public InstrumentController(
        ICSWLogger logger,
        IMessageBus messageBus,
        IMemoryCache memoryCache,
        IHardwareInfo hardwareInfo,
        IDrawerService drawerService,
        ILoggedUserService loggedUserService,
        IFlashDeviceInfoCreator flashDeviceInfoCreator,
        ICalibrationStatusService calibrationStatusService
    )
        : base(logger)
    {
        _messageBus = messageBus;
        _memoryCache = memoryCache;
        _hardwareInfo = hardwareInfo;
        _drawerService = drawerService;
        _flashDeviceInfoCreator = flashDeviceInfoCreator;
        _loggedUserService = loggedUserService;
        _calibrationStatusService = calibrationStatusService;
    }

    [NorvoLioAuthorization]
    [HttpGet("is-plate-in-primer")]
    public ServiceResponse<bool> IsPlateInPrimer()
    {
        return new ServiceResponse<bool>(_hardwareInfo.PrimerRollerModule.HasPlate());
    }

    [NorvoLioAuthorization]
    [HttpGet("is-plate-in-thermocycler")]
    public ServiceResponse<bool> IsPlateInThermocycler()
    {
        // True when at least one thermocycler module reports a plate; false when there are no
        // thermocycler modules.
        return new ServiceResponse<bool>(_hardwareInfo.ThermoCyclerModules.Any(tc => tc.HasPlate()));
    }

    /// <summary>
    /// Anonymous like the user-info and feature endpoints, so it is reachable without a NorvoLio
    /// token.
    /// </summary>
    [HttpGet("info")]
    [AllowAnonymous]
    public ServiceResponse<FlashDeviceInfo> GetDeviceStatus()
    {
        FlashDeviceInfo info = _flashDeviceInfoCreator.Create();

        return new ServiceResponse<FlashDeviceInfo>(ServiceResponseCode.Success, info);
    }

    [HttpGet("info-users")]
    [AllowAnonymous]
    public ServiceResponse<HardcodedUserInfo> GetHardcodedUserInfo()
    {
        return new ServiceResponse<HardcodedUserInfo>(ServiceResponseCode.Success,
            _flashDeviceInfoCreator.GetHardcodedUserInfo());
    }

    [HttpGet("features")]
    [AllowAnonymous]
    public ServiceResponse<SystemFeatureConfigDto> GetSystemFeature()
    {
        // Converts the hardware's SystemFeature, combined with its InstrumentSettings, into the
        // DTO the UI receives.
        var systemFeature = _hardwareInfo.SystemFeature.ConvertToConfigDto(_hardwareInfo.InstrumentSettings);
        return new ServiceResponse<SystemFeatureConfigDto>(ServiceResponseCode.Success, systemFeature);
    }

    [HttpPost("{moduleName}/home")]
    [NorvoLioAuthorization(NorvoLioPermission.RunTask,
        NorvoLioPermission.ChangeSettings,
        NorvoLioPermission.SettingsAccess)]
    public ServiceResponse<HomeCompletedResponse> ModuleCommandHomeTray(string moduleName)
    {
        // Names are matched with ordinal equality; SingleOrDefault throws if two drawer modules
        // share the name and yields null when none matches.
        var drawer =
            _hardwareInfo.DrawerModules.SingleOrDefault(drawer => drawer.Name == moduleName);

        if (drawer == null)
        {
            Logger.LogError(
                $"Cannot home Drawer {moduleName}. Drawer not found {ServiceResponseCode.DrawerNotFound}");
            return new ServiceResponse<HomeCompletedResponse>(ServiceResponseCode.DrawerNotFound);
        }

        var result = _drawerService.HomeDrawer(drawer);
        // The response code comes from the drawer service's own result, so a failed home reports
        // its specific status rather than a generic error.
        return new ServiceResponse<HomeCompletedResponse>(result.Status, result);
    }

    /// <summary>
    /// Both routes map to this one action; whether the drawer moves out or in is decided by
    /// EjectOrRetractDrawer, not by the route used.
    /// </summary>
    [HttpPost("{moduleName}/eject")]
    [HttpPost("{moduleName}/retract")]
    [NorvoLioAuthorization]
    public async Task<ServiceResponse<EjectRetractResponseBase>> ModuleCommandRetractEjectTray(string moduleName)
    {
        var publisherHelper = new MessagePublisherHelper(_messageBus, _loggedUserService);
        var drawer =
            _hardwareInfo.DrawerModules.SingleOrDefault(dw => dw.Name == moduleName);

        if (drawer == null)
        {
            Logger.LogError(
                $"Cannot eject/retract Drawer {moduleName}. Drawer not found {ServiceResponseCode.DrawerNotFound}");
            return new ServiceResponse<EjectRetractResponseBase>(ServiceResponseCode.DrawerNotFound);
        }

        EjectRetractCompletedResponse response;
        // Checked even though the controller has an authorization attribute; a null user or
        // identity counts as unauthenticated, and the failure is also published so listeners on
        // the static bus see it.
        if (User?.Identity?.IsAuthenticated != true)
        {
            response = new EjectRetractCompletedResponse(moduleName, drawer.ID,
                ServiceResponseCode.NorvoLioTokenIsInvalid, null);
            MessageBus.Instance.EventBus.Publish(new PayloadEvent<EjectRetractCompletedResponse>(response));
            return new ServiceResponse<EjectRetractResponseBase>(response.Status, response);
        }

        // Drawer motion is refused while a calibration runs, using the same publish-then-return
        // pattern as the authentication guard.
        if (_calibrationStatusService.IsCalibrationInProgress)
        {
            response = new EjectRetractCompletedResponse(moduleName, drawer.ID,
                ServiceResponseCode.CalibrationIsInProgress, null);
            MessageBus.Instance.EventBus.Publish(new PayloadEvent<EjectRetractCompletedResponse>(response));
            return new ServiceResponse<EjectRetractResponseBase>(response.Status, response);
        }

        // Unlike the two guards above, an externally booked drawer is reported only in the HTTP
        // response; no event is published.
        if (drawer.IsExternallyBooked)
        {
            return new ServiceResponse<EjectRetractResponseBase>(ServiceResponseCode.DrawerIsExternallyBooked,
                new EjectRetractCompletedResponse(moduleName, drawer.ID,
                    ServiceResponseCode.DrawerIsExternallyBooked,
                    null));
        }

        _memoryCache.Set(IsDrawerPressedKey, true);

        response = _drawerService.EjectOrRetractDrawer(drawer, _loggedUserService.UserName);
        
        // Either presence-motor opening failure also sends the action-aborted audio request; other
        // statuses play nothing here.
        if (response.Status is ServiceResponseCode.DrawerPresenceMotorOpenIssue
            or ServiceResponseCode.DrawerPresenceMotorOpenTimeoutIssue)
        {
            await _messageBus.PublishRequest(new AudioEventRequest(AudioEvent.ActionAborted));
        }

        // A manual-action notice is published only while the drawer has not been notified since
        // its booking was released.
        if (drawer.HasBeenNotifiedAfterBookRelease == false)
        {
            await publisherHelper.PublishDrawerManualAction(drawer, response, false);
        }

        // Every outcome that passes the guards, success or failure, is published on the static bus
        // before the cache flag is cleared.
        MessageBus.Instance.EventBus.Publish(new PayloadEvent<EjectRetractCompletedResponse>(response));
        _memoryCache.Remove(IsDrawerPressedKey);

        return new ServiceResponse<EjectRetractResponseBase>(response.Status, response);
    }
}
