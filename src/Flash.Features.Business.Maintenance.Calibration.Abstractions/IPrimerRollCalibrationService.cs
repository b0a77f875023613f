using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.DataModel.MechanicalTeaching;
using Flash.Features.Business.Maintenance.Calibration.Abstractions.Models;

namespace Flash.Features.Business.Maintenance.Calibration.Abstractions
{
    /// <summary>
    /// Calibration of the primer/roller's roll: a roll of the clamped plate with the given press force;
    /// saving keeps the force and offset in the module's settings (RollCalibration).
    /// </summary>
    public interface IPrimerRollCalibrationService
    {
        Task<ServiceResponseCode> StartCalibrationAsync(RollCalibrationSettings settings);

        PrimerRollCalibrationState GetCurrentCalibrationState();

        /// <inheritdoc cref="IPrimerFillingCalibrationService.SaveCalibration"/>
        ServiceResponseCode SaveCalibration(out string before, out string after);
    }
}
