using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.DataModel.MechanicalTeaching;
using Flash.Features.Business.Maintenance.Calibration.Abstractions.Models;

namespace Flash.Features.Business.Maintenance.Calibration.Abstractions
{
    /// <summary>
    /// Calibration of the primer/roller's filling: a fill with the given fill arm home offset and travel current on a
    /// plate in the unclamped primer; saving keeps those values in the module's settings.
    /// </summary>
    public interface IPrimerFillingCalibrationService
    {
        Task<ServiceResponseCode> StartCalibrationAsync(FillingCalibrationSettings settings);

        PrimerFillingCalibrationState GetCurrentCalibrationState();

        /// <summary>
        /// Saves the values of the last finished calibration; <paramref name="before"/> and <paramref name="after"/>
        /// are the saved values before and after, for the audit trail.
        /// </summary>
        ServiceResponseCode SaveCalibration(out string before, out string after);

        string GetPrimerModuleName();
    }
}
