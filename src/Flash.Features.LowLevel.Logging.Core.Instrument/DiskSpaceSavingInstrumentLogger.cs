/*
 * Wraps another IInstrumentLogger and forwards each message only while the disk space saver
 * reports at least 500 MB free; below that the message is dropped. It keeps no state of its own,
 * so the saver decides on every call.
 */
using System;
using InstrumentFunctions;

namespace Flash.Features.LowLevel.Logging.Core.Instrument
{
    internal class DiskSpaceSavingInstrumentLogger : IInstrumentLogger
    {
        /// <summary>
        /// Same 500 MB floor as the CSW wrapper, checked by the saver before every forwarded call.
        /// </summary>
        private const int MINIMUM_DISK_SPACE_REQUIRED_IN_MEGABYTES = 500;

        private readonly IDiskSpaceSaver _diskSpaceSaver;
        private readonly IInstrumentLogger _instrumentLogger;

        public DiskSpaceSavingInstrumentLogger(
            IInstrumentLogger instrumentLogger,
            IDiskSpaceSaver diskSpaceSaver)
        {
            _instrumentLogger = instrumentLogger;
            _diskSpaceSaver = diskSpaceSaver;
        }

        public void LogError(
            string message
        )
        {
            _diskSpaceSaver.ExecuteIfEnoughDiskSpaceIsFree(
                () => _instrumentLogger.LogError(message),
                MINIMUM_DISK_SPACE_REQUIRED_IN_MEGABYTES
            );
        }

        /// <summary>
        /// The exception is held by the lambda and reaches the inner logger only if the space check
        /// passes.
        /// </summary>
        public void LogException(Exception exception)
        {
            _diskSpaceSaver.ExecuteIfEnoughDiskSpaceIsFree(
                () => _instrumentLogger.LogException(exception),
                MINIMUM_DISK_SPACE_REQUIRED_IN_MEGABYTES
            );
        }

        public void LogInfo(
            string message
        )
        {
            _diskSpaceSaver.ExecuteIfEnoughDiskSpaceIsFree(
                () => _instrumentLogger.LogInfo(message),
                MINIMUM_DISK_SPACE_REQUIRED_IN_MEGABYTES
            );
        }

        public void LogVerbose(
            string message
        )
        {
            // Verbose messages go through the same check, so no level is exempt.
            _diskSpaceSaver.ExecuteIfEnoughDiskSpaceIsFree(
                () => _instrumentLogger.LogVerbose(message),
                MINIMUM_DISK_SPACE_REQUIRED_IN_MEGABYTES
            );
        }

        public void LogWarn(
            string message
        )
        {
            _diskSpaceSaver.ExecuteIfEnoughDiskSpaceIsFree(
                () => _instrumentLogger.LogWarn(message),
                MINIMUM_DISK_SPACE_REQUIRED_IN_MEGABYTES
            );
        }
    }
}
