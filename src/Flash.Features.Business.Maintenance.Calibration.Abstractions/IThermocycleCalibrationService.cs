/*
 * Asynchronous steps of a thermocycler calibration, each giving a service response code. Every
 * step except cancelling takes the cycler module's name.
 */
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.Features.Business.Maintenance.Calibration.Abstractions.Models;

namespace Flash.Features.Business.Maintenance.Calibration.Abstractions
{
    /// <summary>
    /// Calibration and adjustment of a thermocycler with a calibration cartridge.
    /// </summary>
    public interface IThermocycleCalibrationService
    {
        Task<ServiceResponseCode> MovePlateToCyclerAsync(string barcode, string moduleName);

        Task<ServiceResponseCode> PrepareRetry(string moduleName);

        Task<ServiceResponseCode> MoveCyclerCalibrationPlateToDrawerAsync(string moduleName);

        /// <summary>
        /// The result is nullable, so callers check both the code and the result for null before
        /// reading report data.
        /// </summary>
        Task<(ServiceResponseCode, CyclerCalibrationResult?)> StartThermoCalibrationAsync(string moduleName);

        Task<ServiceResponseCode> StartThermoAdjustmentAsync(string moduleName);

        Task<ServiceResponseCode> CancelThermoCalibrationAsync();

        Task<ServiceResponseCode> UnClampCyclerAsync(string moduleName);
    }
}
