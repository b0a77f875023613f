/*
 * Exposes the primer filling and primer roller calibrations over HTTP for users with the
 * Maintenance permission. The status endpoint reads the current state from both calibration
 * services and merges them into one response. The save endpoint picks one of the two services by a
 * route word, saves that calibration, and writes an audit entry with the before and after values
 * only when the save returns Ok. Both audit entries use the module name reported by the filling
 * service.
 */
using Flash.Features.Business.Maintenance.Calibration.Abstractions;
using Flash.Features.Business.Maintenance.Calibration.Abstractions.Models;
using Flash.Common.ControllerBase;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Norvolio.Attributes;
using Flash.DataModel.Norvolio.Enums.Permissions;
using Flash.Features.LowLevel.AuditTrail.Abstractions;
using Microsoft.AspNetCore.Mvc;
using Talbetra.Flash.Common.Logger;
using Code = Flash.Common.ServiceResponse.ServiceResponseCode;

namespace Flash.Features.Business.Maintenance.Common.Maintenance.Registrations.Controllers
{
    [Route("api/calibration/primer")]
    [ApiController]
    [NorvoLioAuthorization(NorvoLioPermission.Maintenance)]
    public class PrimerRollerCalibrationController : Flash.Common.ControllerBase.ControllerBase
    {
        /// <summary>
        /// Route words accepted by SaveCalibration; the C# string comparison is case-sensitive, so
        /// "Roll" or "FILLING" fall to the unknown-type branch.
        /// </summary>
        private const string FILLING = "filling";
        private const string ROLL = "roll";

        private readonly IAuditTrailService _auditTrailService;
        private readonly IPrimerRollCalibrationService _primerRollCalibration;
        private readonly IPrimerFillingCalibrationService _primerFilingCalibration;

        public PrimerRollerCalibrationController(
            IPrimerRollCalibrationService primerRollCalibration,
            IAuditTrailService auditTrailService,
            ICSWLogger logger,
            IPrimerFillingCalibrationService primerFilingCalibration)
            : base(logger)
        {
          _primerRollCalibration = primerRollCalibration;
          _auditTrailService = auditTrailService;
          _primerFilingCalibration = primerFilingCalibration;
        }

        [ProducesResponseType(typeof(ServiceResponse<PrimerRollerCalibrationState>), 200)]
        [HttpGet("status")]
        public ServiceResponse<PrimerRollerCalibrationState> GetCalibrationState()
        {
            // Both services are read one after the other, not under a shared lock, so the two
            // halves of the merged state may come from slightly different moments.
            var primerRollerState = _primerRollCalibration.GetCurrentCalibrationState();
            var primerFillingState = _primerFilingCalibration.GetCurrentCalibrationState();
            // The constructor is positional: the five filling values come first (plate detected,
            // unclamped, calibrating, result, status), then the three roller values, so reordering
            // arguments here silently swaps fields.
            return new ServiceResponse<PrimerRollerCalibrationState>(Code.Ok, new PrimerRollerCalibrationState(
                primerFillingState.IsPlateDetected, 
                primerFillingState.IsUnClamped,
                primerFillingState.IsCalibrating,
                primerFillingState.Result, 
                primerFillingState.Status,
                primerRollerState.IsCalibrating,
                primerRollerState.Result,
                primerRollerState.Status));
        }

        [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
        [HttpPost("save/{calibration}")]
        public ServiceResponse SaveCalibration(string calibration)
        {
            // Only logs here; the switch below is what rejects the unknown type, by returning
            // ConfigurationException without touching either service.
            if (calibration != FILLING && calibration != ROLL)
                Logger.LogError($"Incorrect calibration type {Code.ConfigurationException}");

            // Fetched once before dispatch so both branches audit under the same module name; it
            // is also fetched when the type is unknown.
            var primerModuleName = _primerFilingCalibration.GetPrimerModuleName();
            return calibration switch
            {
                ROLL => Execute(() =>
                {
                    // before and after are the calibration values from the save call, passed
                    // straight to the audit trail.
                    var code = _primerRollCalibration.SaveCalibration(out var before, out var after);
                    // A failed save leaves no audit entry, and its code is still returned to the
                    // caller.
                    if (code == Code.Ok)
                    {
                        _auditTrailService.AuditCalibration(primerModuleName, before, after);
                    }

                    return code;
                }),
                FILLING => Execute(() =>
                {
                    var code = _primerFilingCalibration.SaveCalibration(out var before, out var after);
                    if (code == Code.Ok)
                    {
                        _auditTrailService.AuditCalibration(primerModuleName, before, after);
                    }

                    return code;
                }),
                _ => new ServiceResponse(Code.ConfigurationException)
            };

        }

    }
}
