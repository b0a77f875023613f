/*
 * Wraps another ICSWLogger and lets each logging call through only when the disk space saver
 * reports at least 500 MB free; otherwise the message is dropped. Level checks go straight to the
 * inner logger without any disk check. Each method packs its arguments into a lambda, and the
 * saver decides whether to run it.
 */
using System;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.LowLevel.Logging.Core.Csw
{
    internal class DiskSpaceSavingCSWLogger : ICSWLogger
    {
        /// <summary>
        /// Passed on every call; the saver converts it to bytes and compares it with the free
        /// space.
        /// </summary>
        private const int MINIMUM_DISK_SPACE_REQUIRED_IN_MEGABYTES = 500;

        private readonly ICSWLogger _cswLogger;
        private readonly IDiskSpaceSaver _diskSpaceSaver;

        public DiskSpaceSavingCSWLogger(
            ICSWLogger cswLogger,
            IDiskSpaceSaver diskSpaceSaver)
        {
            // Both dependencies must be non-null, since every log call uses them without a check.
            _cswLogger = cswLogger;
            _diskSpaceSaver = diskSpaceSaver;
        }

        public bool IsDebugEnabled => _cswLogger.IsDebugEnabled;
        public bool IsWarnEnabled => _cswLogger.IsWarnEnabled;
        public bool IsInfoEnabled => _cswLogger.IsInfoEnabled;
        public bool IsErrorEnabled => _cswLogger.IsErrorEnabled;
        public bool IsFatalEnabled => _cswLogger.IsFatalEnabled;

        /// <summary>
        /// These caller-info parameters carry no attributes here. The values the caller supplied
        /// are forwarded unchanged, so the inner logger reports the original call site and not this
        /// lambda.
        /// </summary>
        public void LogDebug(
            string message,
            string filePath = "",
            string methodName = "",
            int lineNumber = 0
        )
        {
            // The saver's own caller-info parameters are not passed, so the compiler fills them
            // with this method's location rather than the original caller's.
            _diskSpaceSaver.ExecuteIfEnoughDiskSpaceIsFree(
                () => _cswLogger.LogDebug(message, filePath, methodName, lineNumber),
                MINIMUM_DISK_SPACE_REQUIRED_IN_MEGABYTES
            );
        }

        public void LogError(
            string message,
            Exception? ex = null,
            string filePath = "",
            string methodName = "",
            int lineNumber = 0
        )
        {
            _diskSpaceSaver.ExecuteIfEnoughDiskSpaceIsFree(
                () => _cswLogger.LogError(message, ex, filePath, methodName, lineNumber),
                MINIMUM_DISK_SPACE_REQUIRED_IN_MEGABYTES
            );
        }

        /// <summary>
        /// Both ex and errorCode are captured by the lambda and reach the inner logger only if the
        /// space check passes.
        /// </summary>
        public void LogException(
            string additionalInfo,
            Exception ex,
            int errorCode = 0,
            string filePath = "",
            string methodName = "",
            int lineNumber = 0
        )
        {
            _diskSpaceSaver.ExecuteIfEnoughDiskSpaceIsFree(
                () => _cswLogger.LogException(additionalInfo, ex, errorCode, filePath, methodName, lineNumber),
                MINIMUM_DISK_SPACE_REQUIRED_IN_MEGABYTES
            );
        }

        public void LogInfo(
            string message,
            string filePath = "",
            string methodName = "",
            int lineNumber = 0
        )
        {
            _diskSpaceSaver.ExecuteIfEnoughDiskSpaceIsFree(
                () => _cswLogger.LogInfo(message, filePath, methodName, lineNumber),
                MINIMUM_DISK_SPACE_REQUIRED_IN_MEGABYTES
            );
        }

        public void LogInfoForLogAnalyzer(
            string message,
            string filePath = "",
            string methodName = "",
            int lineNumber = 0
        )
        {
            _diskSpaceSaver.ExecuteIfEnoughDiskSpaceIsFree(
                () => _cswLogger.LogInfoForLogAnalyzer(message, filePath, methodName, lineNumber),
                MINIMUM_DISK_SPACE_REQUIRED_IN_MEGABYTES
            );
        }

        public void LogWarn(
            string message,
            string filePath = "",
            string methodName = "",
            int lineNumber = 0
        )
        {
            _diskSpaceSaver.ExecuteIfEnoughDiskSpaceIsFree(
                () => _cswLogger.LogWarn(message, filePath, methodName, lineNumber),
                MINIMUM_DISK_SPACE_REQUIRED_IN_MEGABYTES
            );
        }
    }
}
