using Flash.Common.ServiceResponse;
using Flash.DataModel.Tasks;

namespace Flash.Features.Business.Maintenance.Calibration.Abstractions.Models
{
    /// <summary>
    /// The primer's filling calibration: what it needs (a plate, the module unclamped) and its last run
    /// (<see cref="Result"/> null and <see cref="Status"/> null when none ran).
    /// </summary>
    public sealed record PrimerFillingCalibrationState(
        bool IsPlateDetected, bool IsUnClamped, bool IsCalibrating, ServiceResponseCode? Result, TaskState? Status);
}
