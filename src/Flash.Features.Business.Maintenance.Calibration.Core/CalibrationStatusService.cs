/*
 * Tracks whether a calibration is running with one flag that the start and stop calls set under a
 * shared lock.
 */
using Flash.Features.Business.Maintenance.Calibration.Abstractions;

namespace Flash.Features.Business.Maintenance.Calibration.Core
{
    public class CalibrationStatusService : ICalibrationStatusService
    {
        private readonly object _locker = new();
        /// <summary>
        /// Reads skip the lock, and one stop clears any number of earlier starts.
        /// </summary>
        public bool IsCalibrationInProgress { get; private set; }

        public void SetCalibrationStarted()
        {
            lock (_locker)
            {
                IsCalibrationInProgress = true;
            }
        }

        public void SetCalibrationStopped()
        {
            lock (_locker)
            {
                IsCalibrationInProgress = false;
            }
        }
    }
}
