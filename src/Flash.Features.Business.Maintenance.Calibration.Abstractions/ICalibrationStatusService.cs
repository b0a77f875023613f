/*
 * Tracks, through a start and stop pair, whether a calibration is running.
 */
namespace Flash.Features.Business.Maintenance.Calibration.Abstractions
{
    public interface ICalibrationStatusService
    {
        bool IsCalibrationInProgress { get; }

        void SetCalibrationStarted();

        void SetCalibrationStopped();
    }
}
