/*
 * Exposes HTTP endpoints for a software update: cancelling or starting preparation, reading
 * package info and preparation status, and restarting the software. Each action hands off to the
 * injected update, rebooting or audit service and wraps the outcome in a ServiceResponse carrying
 * a ServiceResponseCode. Cancel, restart and start catch any exception, log it and return a
 * failure code instead of throwing. Info and status let exceptions propagate.
 */
using System;
using System.Threading.Tasks;
using Flash.Common.Services.Rebooting.Abstractions;
using Flash.DataModel.EventArguments;
using Flash.DataModel.Norvolio.Attributes;
using Flash.DataModel.Norvolio.Enums.Permissions;
using Flash.Features.Business.SoftwareUpdate.Abstractions;
using Flash.Features.LowLevel.AuditTrail.Abstractions;
using Flash.Infrastructure.Messaging.Abstractions.Deprecated;
using Talbetra.Flash.Common.Logger;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Redbus.Events;
using Flash.Common.ServiceResponse;

namespace Flash.Features.Business.SoftwareUpdate.WebApi
{
    [ApiController]
    [Route("api/[controller]")]
    [NorvoLioAuthorization]
    public class UpdateController : Controller
    {
        private readonly IAuditTrailService _auditTrailService;
        private readonly IRebootingService _rebootingService;
        private readonly IUpdateService _updateService;
        private readonly ICSWLogger _logger;


        public UpdateController(ICSWLogger logger, IUpdateService updateService, IRebootingService rebootingService, IAuditTrailService auditTrailService)
        {
            _logger = logger;
            _updateService = updateService;
            _rebootingService = rebootingService;
            _auditTrailService = auditTrailService;
        }

        [HttpPost("cancel")]
        [NorvoLioAuthorization(NorvoLioPermission.ManageBarcodes, NorvoLioPermission.Manageusers)]
        public ServiceResponse<bool> CancelSoftwareUpdate()
        {
            try
            {
                _updateService.CancelPreparingUpdate();
                return new ServiceResponse<bool>(ServiceResponseCode.Ok, true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message, ex);
                return new ServiceResponse<bool>(ServiceResponseCode.Cancel_PrepareUpdateFailed, false);
            }
        }

        [HttpGet("info")]
        [AllowAnonymous]
        public ServiceResponse<PackageInfo> GetSoftwareUpdatePackageInfo()
        {
            // There is no try/catch here, so an exception from GetPackageInfo reaches the
            // framework rather than becoming a failure response code.
            var packageInfo = _updateService.GetPackageInfo();
            return new ServiceResponse<PackageInfo>(ServiceResponseCode.Ok, packageInfo);
        }

        [HttpGet("status")]
        [NorvoLioAuthorization(NorvoLioPermission.ManageBarcodes, NorvoLioPermission.Manageusers)]
        public ServiceResponse<PrepareUpdateStatusInfo> GetSoftwareUpdateStatus()
        {
            // The status object from the service is returned with Ok, and the controller does not
            // inspect it.
            var result = _updateService.GetPreparingUpdateStatus();
            return new ServiceResponse<PrepareUpdateStatusInfo>(ServiceResponseCode.Ok, result);
        }

        [HttpPost("restart")]
        [AllowAnonymous]
        public ServiceResponse<bool> RestartForSoftwareUpdate()
        {
            try
            {
                // The rebooting event is published before RestartSoftware is called, so
                // subscribers hear of it first. If publishing throws, the restart is never
                // attempted and Restart_UpdateSoftFail is returned.
                RedbusMessageBus.Instance.EventBus.Publish(new PayloadEvent<InstrumentIsRebootingEventArgs>(new InstrumentIsRebootingEventArgs(true)));
                _rebootingService.RestartSoftware();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message, ex);
                return new ServiceResponse<bool>(ServiceResponseCode.Restart_UpdateSoftFail, false);
            }
            // Ok is reached only when both the publish and the restart call return without
            // throwing.
            return new ServiceResponse<bool>(ServiceResponseCode.Ok, true);
        }

        [HttpPost("start")]
        [NorvoLioAuthorization(NorvoLioPermission.ManageBarcodes, NorvoLioPermission.Manageusers)]
        public async Task<ServiceResponse<SoftwareUpdateStartResult>> StartSoftwareUpdate()
        {
            try
            {
                // The free-space check runs first. When it fails, the method returns
                // Prepare_NotEnoughSpaceForUpdate without trying to start preparation or writing
                // an audit entry.
                var enoughSpace = _updateService.IsEnoughSpaceForUpdate();
                if (!enoughSpace)
                {
                    return new ServiceResponse<SoftwareUpdateStartResult>(ServiceResponseCode.Prepare_NotEnoughSpaceForUpdate, new SoftwareUpdateStartResult(false));
                }

                // The service supplies the response code through errorCode, which is passed
                // through unchanged on both success and failure. It also supplies failureReason,
                // which is used only when the start is refused.
                var result = await _updateService.TryStartPreparingUpdate(out var errorCode, out var failureReason);
                if (result)
                {
                    // The audit trail records an update start only when preparation actually
                    // began.
                    _auditTrailService.AuditUpdateStarted();
                    return new ServiceResponse<SoftwareUpdateStartResult>(errorCode, new SoftwareUpdateStartResult(true));
                }

                return new ServiceResponse<SoftwareUpdateStartResult>(errorCode, new SoftwareUpdateStartResult(false, failureReason));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message, ex);
                // Unexpected exceptions are logged and returned as a failed result whose failure
                // reason is the exception message.
                return new ServiceResponse<SoftwareUpdateStartResult>(ServiceResponseCode.Cancel_PrepareUpdateFailed, new SoftwareUpdateStartResult(false, ex.Message));
            }
        }
    }
}
