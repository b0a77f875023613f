/*
 * Returns the recovery state held in the injected RecoveryStateData instance, wrapped in a Success
 * response.
 */
using Flash.DataModel.Norvolio.Attributes;
using Flash.DataModel.Norvolio.Enums.Permissions;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Service;
using Talbetra.Flash.Common.Logger;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ControllerBase = Flash.Common.ControllerBase.ControllerBase;

namespace Flash.UIService.Controllers;

[ApiController]
[Route("api/[controller]")]
[NorvoLioAuthorization(NorvoLioPermission.SettingsAccess)]
public class RecoveryController : ControllerBase
{
    /// <summary>
    /// Held as injected; each request serializes its current values.
    /// </summary>
    private readonly RecoveryStateData _recoveryStateData;

    public RecoveryController(
        RecoveryStateData recoveryStateData,
        ICSWLogger logger
    )
        : base(logger)
    {
        _recoveryStateData = recoveryStateData;
    }

    /// <summary>
    /// Marked AllowAnonymous, unlike the class-level SettingsAccess requirement, and it answers
    /// Success with the current object whatever its contents.
    /// </summary>
    [HttpGet("status")]
    [AllowAnonymous]
    public ServiceResponse<RecoveryStateData> GetRecoveryStateData()
    {
        return new ServiceResponse<RecoveryStateData>(ServiceResponseCode.Success, _recoveryStateData);
    }
}
