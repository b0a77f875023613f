using Flash.Common.ServiceResponse;

namespace Flash.Features.Business.Maintenance.Calibration.Abstractions.Models
{
    /// <summary>
    /// The PDF report of a cycler calibration: written to the temporary folder, copied to the removable disk.
    /// </summary>
    public interface IThermocyclerCalibrationReportService
    {
        ServiceResponseCode GenerateReport(CyclerCalibrationResult cyclerCalibrationResult);

        ServiceResponseCode SaveReportToUsbDrive();

        ServiceResponseCode RemoveReportFiles();
    }
}
