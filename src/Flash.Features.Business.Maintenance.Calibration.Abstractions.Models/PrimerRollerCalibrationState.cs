using Flash.Common.ServiceResponse;
using Flash.DataModel.Tasks;

namespace Flash.Features.Business.Maintenance.Calibration.Abstractions.Models
{
    /// <summary>
    /// The primer/roller's calibration state as the UI reads it: filling, then roll.
    /// </summary>
    public sealed record PrimerRollerCalibrationState(
        bool IsPlateDetected,
        bool IsUnClamped,
        bool IsFillingCalibrating,
        ServiceResponseCode? FillingResult,
        TaskState? FillingStatus,
        bool IsRollCalibrating,
        ServiceResponseCode? RollResult,
        TaskState? RollStatus);
}
