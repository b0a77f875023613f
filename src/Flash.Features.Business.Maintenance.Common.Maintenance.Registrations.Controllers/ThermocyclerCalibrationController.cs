/*
 * Exposes the thermocycler calibration workflow for users with the Maintenance permission. Through
 * the calibration service it can move a plate into the cycler, start, adjust, retry or abort a
 * calibration, unclamp the cycler and return the plate to the drawer. It also saves and removes
 * calibration reports through the report service. A calibration start that returns Ok is
 * serialized to JSON and written to the audit trail with no before value. Endpoints that need a
 * module take its name from the route or the body; abort and the report endpoints take none.
 */
using Flash.Features.Business.Maintenance.Calibration.Abstractions;
using Flash.Features.Business.Maintenance.Calibration.Abstractions.Models;
using Flash.Common.ControllerBase;
using Flash.Common.ServiceResponse;
using Flash.DataModel.MechanicalTeaching;
using Flash.DataModel.Norvolio.Attributes;
using Flash.DataModel.Norvolio.Enums.Permissions;
using Flash.Features.LowLevel.AuditTrail.Abstractions;
using Flash.Features.LowLevel.AuditTrail.Abstractions.Models;
using Flash.Utils.Serialization.Json;
using Microsoft.AspNetCore.Mvc;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.Maintenance.Common.Maintenance.Registrations.Controllers
{
    [Route("api/calibration/cycler")]
    [ApiController]
    [NorvoLioAuthorization(NorvoLioPermission.Maintenance)]
    public class ThermocyclerCalibrationController : Flash.Common.ControllerBase.ControllerBase
    {
        private readonly IAuditTrailService _auditTrailService;
        private readonly IJsonConverter _jsonConverter;
        private readonly IThermocycleCalibrationService _thermocycleCalibration;
        private readonly IThermocyclerCalibrationReportService _thermocyclerCalibrationReportService;

        public ThermocyclerCalibrationController(IThermocycleCalibrationService thermocycleCalibration,
            IThermocyclerCalibrationReportService thermocyclerCalibrationReportService,
            IAuditTrailService auditTrailService, IJsonConverter jsonConverter,
            ICSWLogger logger)
            : base(logger)
        {
            _thermocyclerCalibrationReportService = thermocyclerCalibrationReportService;
            _thermocycleCalibration = thermocycleCalibration;
            _auditTrailService = auditTrailService;
            _jsonConverter = jsonConverter;
        }

        [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
        [HttpPost("adjust/{moduleName}")]
        public async Task<ServiceResponse<bool>> AdjustCyclerCalibration(string moduleName)
        {
            // Runs the adjustment for the named module. It does not return a calibration result or
            // write an audit entry.
            return await ExecuteAsync(() => _thermocycleCalibration.StartThermoAdjustmentAsync(moduleName));
        }

        [ProducesResponseType(typeof(ServiceResponse<CyclerCalibrationResult>), 200)]
        [HttpPost("start/{moduleName}")]
        public async Task<ServiceResponse<CyclerCalibrationResult>> StartCyclerCalibration(string moduleName)
        {
            // Declared outside the lambda so the value assigned inside it can be returned after
            // ExecuteAsync completes; it stays null if the lambda never reaches the assignment.
            CyclerCalibrationResult? calibrationResult = null;
            var serviceResponse = await ExecuteAsync(async () =>
                {
                    (var resultCode, calibrationResult) = await _thermocycleCalibration.StartThermoCalibrationAsync(moduleName);

                    if (resultCode == ServiceResponseCode.Ok)
                    {
                        // Audit data is the whole result serialized by the injected JSON
                        // converter. It is written only on Ok.
                        var outputSerialized = _jsonConverter.SerializeObject(calibrationResult);
                        // null as the before value, since a fresh calibration has nothing to
                        // compare against; the module name from the route is the audit subject.
                        _auditTrailService.AuditCalibration(moduleName, null, outputSerialized);
                    }

                    return resultCode;
                }
            );
            // The code comes from the ExecuteAsync response, and the data is the captured result.
            // A non-Ok code can therefore still carry a result if the service returned one.
            return new ServiceResponse<CyclerCalibrationResult>(serviceResponse.Code, calibrationResult);
        }

        [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
        [HttpPost("prepareRetry/{moduleName}")]
        public async Task<ServiceResponse<bool>> PrepareRetry(string moduleName)
        {
            return await ExecuteAsync(() => _thermocycleCalibration.PrepareRetry(moduleName));
        }

        [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
        [HttpPost("abort")]
        public async Task<ServiceResponse<bool>> CancelCyclerCalibration()
        {
            // Takes no module name, so it cancels whatever calibration the service currently has
            // running.
            return await ExecuteAsync(() => _thermocycleCalibration.CancelThermoCalibrationAsync());
        }

        [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
        [HttpPost("return/{moduleName}")]
        public async Task<ServiceResponse<bool>> MoveCyclerCalibrationPlateToDrawer(string moduleName)
        {
            return await ExecuteAsync(() => _thermocycleCalibration
                .MoveCyclerCalibrationPlateToDrawerAsync(moduleName));
        }

        [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
        [HttpPost("unclamp/{moduleName}")]
        public async Task<ServiceResponse<bool>> UnClampAsync(string moduleName)
        {
            return await ExecuteAsync(() => _thermocycleCalibration.UnClampCyclerAsync(moduleName));
        }

        [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
        [HttpPost("store")]
        public async Task<ServiceResponse<bool>> MovePlateToCycler(MoveCartridgeToCyclerParam param)
        {
            // Uses the calibration service's own move, distinct from the service operator move
            // used by the servicing controller's store endpoint.
            return await ExecuteAsync(() => _thermocycleCalibration.MovePlateToCyclerAsync(param.Barcode, param.ModuleName));
        }

        [ProducesResponseType(typeof(ServiceResponse), 200)]
        [HttpPost("save-report")]
        public ServiceResponse SaveCalibrationReportOnUsbDrive()
        {
            // The report endpoints call the report service directly and wrap its code without
            // Execute.
            var code = _thermocyclerCalibrationReportService.SaveReportToUsbDrive();
            return new ServiceResponse(code);
        }

        [ProducesResponseType(typeof(ServiceResponse), 200)]
        [HttpPost("remove-reports")]
        public ServiceResponse RemoveCalibrationReportFiles()
        {
            var code = _thermocyclerCalibrationReportService.RemoveReportFiles();
            return new ServiceResponse(code);
        }
    }
}
