/*
 * Exposes general maintenance actions for users with the Maintenance permission: changing filters,
 * clamping and unclamping modules, moving and homing the arm, gripping and ungripping, running
 * named sequences, and driving module drawers. Every action is forwarded to the one service
 * operator. Most go through the base class's Execute or ExecuteAsync. The filter change and arm
 * move build their responses directly from the operator's code instead.
 */
using Flash.Common.ControllerBase;
using Flash.Common.Coordinate;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Norvolio.Attributes;
using Flash.DataModel.Norvolio.Enums.Permissions;
using Flash.Features.Business.Maintenance.Common.Maintenance.Registrations.Models;
using Flash.Features.Business.Maintenance.Servicing.Abstractions;
using Microsoft.AspNetCore.Mvc;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.Maintenance.Common.Maintenance.Registrations.Controllers;

[Route("api/servicing")]
[ApiController]
[NorvoLioAuthorization(NorvoLioPermission.Maintenance)]
public class ServicingController : Flash.Common.ControllerBase.ControllerBase
{
    private readonly IServiceOperator _serviceOperator;

    public ServicingController(IServiceOperator serviceOperator, ICSWLogger logger) : base(logger)
    {
        _serviceOperator = serviceOperator;
    }

    [ProducesResponseType(typeof(ServiceResponse), 200)]
    [HttpPost("filter/change/{filterName}")]
    public ServiceResponse ChangeFilterPair(string filterName)
    {
        // The single route value is passed as both filter names, so one request always sets the
        // pair to the same filter.
        var code = _serviceOperator.ChangeFilters(filterName, filterName);
        return new(code);
    }

    [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
    [HttpPost("clamper/clamp/{moduleName}")]
    public async Task<ServiceResponse<bool>> ClampModule(string moduleName)
    {
        return await ExecuteAsync(() => _serviceOperator.ClampModuleAsync(moduleName));
    }

    [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
    [HttpPost("arm/move")]
    public ServiceResponse<bool> MoveHand(FloatPosition position)
    {
        // Builds Coordinates from the body's X, Y and Z in that order. The trailing true is passed
        // through as given.
        var code = _serviceOperator.MoveHand(new Coordinates(position.X, position.Y, position.Z), true);
        // The data flag is fixed to true; only the code reflects whether the move succeeded.
        return new(code, true);
    }

    [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
    [HttpPost("sequence/run")]
    public ServiceResponse<bool> RunSequence(SequenceParam param)
    {
        // Module and sequence names come from the request body and are passed unchecked.
        return Execute(() => _serviceOperator.RunSequence(param.ModuleName, param.SequenceName));
    }

    [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
    [HttpPost("clamper/unclamp/{moduleName}")]
    public async Task<ServiceResponse<bool>> UnClampModule(string moduleName)
    {
        return await ExecuteAsync(() => _serviceOperator.UnClampModuleAsync(moduleName));
    }

    /// <summary>
    /// Both eject and retract map to this one method, and the method does not tell them apart.
    /// Whether the drawer ejects or retracts is decided by EjectRetractDrawer, not by which route
    /// was called.
    /// </summary>
    [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
    [HttpPost("drawer/{moduleName}/eject")]
    [HttpPost("drawer/{moduleName}/retract")]
    public ServiceResponse<bool> EjectRetractDrawer(string moduleName)
    {
        return Execute(() => _serviceOperator.EjectRetractDrawer(moduleName));
    }

    [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
    [HttpPost("drawer/{moduleName}/home")]
    public ServiceResponse<bool> HomeDrawer(string moduleName)
    {
        return Execute(() => _serviceOperator.HomeDrawer(moduleName));
    }

    [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
    [HttpPost("gripper/home")]
    public ServiceResponse<bool> HomeArm()
    {
        return Execute(() => _serviceOperator.HomeArm());
    }

    [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
    [HttpPost("gripper/grip")]
    public async Task<ServiceResponse<bool>> GripArm()
    {
        return await ExecuteAsync(() => _serviceOperator.GripArmAsync());
    }

    [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
    [HttpPost("gripper/ungrip")]
    public async Task<ServiceResponse<bool>> UngripArm()
    {
        return await ExecuteAsync(() => _serviceOperator.UnGripArmAsync());
    }
}
