using Flash.Common.ServiceResponse;
using Flash.DataModel.Tasks;

namespace Flash.Features.Business.Maintenance.Calibration.Abstractions.Models
{
    /// <summary>
    /// The primer's roll calibration: its last run (<see cref="Result"/> and <see cref="Status"/> null when none ran).
    /// </summary>
    public sealed record PrimerRollCalibrationState(bool IsCalibrating, ServiceResponseCode? Result, TaskState? Status);
}
