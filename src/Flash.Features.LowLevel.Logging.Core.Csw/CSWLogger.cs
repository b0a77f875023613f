/*
 * Formats each log line with the thread id and the caller's file name, member and line, then hands
 * it to the wrapped log4net logger at the matching level. The caller details come from
 * compiler-filled caller-info parameters, so callers normally pass only the message.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Flash.Utils.Misc.Extensions;
using Talbetra.Flash.Common.Logger;
using log4net;

namespace Flash.Features.LowLevel.Logging.Core.Csw
{
    public sealed class CSWLogger : ICSWLogger
    {
        private readonly ILog _log;

        public bool IsDebugEnabled => _log.IsDebugEnabled;
        public bool IsWarnEnabled => _log.IsWarnEnabled;
        public bool IsInfoEnabled => _log.IsInfoEnabled;
        public bool IsErrorEnabled => _log.IsErrorEnabled;
        public bool IsFatalEnabled => _log.IsFatalEnabled;

        /// <summary>
        /// Managed thread id of the calling thread, shown right-aligned in three characters.
        /// </summary>
        private static int ThreadId => Environment.CurrentManagedThreadId;

        public CSWLogger(ILog log)
        {
            // A null log is rejected here so the methods below never need to check it.
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public void LogDebug(string message,
            [CallerFilePath] string filePath = "",
            [CallerMemberName] string methodName = "",
            [CallerLineNumber] int lineNumber = 0)
        {
            _log.Debug($"[{ThreadId,3}] [{Path.GetFileName(filePath)}:{methodName}():{lineNumber}] - {message}");
        }

        public void LogError(string message, Exception? ex = null,
            [CallerFilePath] string filePath = "",
            [CallerMemberName] string methodName = "",
            [CallerLineNumber] int lineNumber = 0)
        {
            _log.Error(
                $"[{ThreadId,3}] [{Path.GetFileName(filePath)}:{methodName}():{lineNumber}] - {message}{ex.PrepareCSWLog()}");
        }

        public void LogException(string additionalInfo, Exception ex, int errorCode = 0,
            [CallerFilePath] string filePath = "",
            [CallerMemberName] string methodName = "",
            [CallerLineNumber] int lineNumber = 0)
        {
            // Logged at Fatal. With additionalInfo "Init failed" and errorCode 5 the text reads
            // "Init failed. ErrorCode 5." before the exception part, while errorCode 0 leaves out
            // the code sentence.
            _log.Fatal(
                $"[{ThreadId,3}] [{Path.GetFileName(filePath)}:{methodName}():{lineNumber}] - {additionalInfo}.{(errorCode != 0 ? $" ErrorCode {errorCode}." : "")}{ex.PrepareCSWLog()}");
        }

        public void LogInfo(string message,
            [CallerFilePath] string filePath = "",
            [CallerMemberName] string methodName = "",
            [CallerLineNumber] int lineNumber = 0)
        {
            _log.Info($"[{ThreadId,3}] [{Path.GetFileName(filePath)}:{methodName}():{lineNumber}] - {message}");
        }

        public void LogInfoForLogAnalyzer(string message,
            [CallerFilePath] string filePath = "",
            [CallerMemberName] string methodName = "",
            [CallerLineNumber] int lineNumber = 0)
        {
            // Same layout as LogInfo, with a "(LogAnalyzer)" marker before the dash so these lines
            // can be picked out of the log.
            _log.Info(
                $"[{ThreadId,3}] [{Path.GetFileName(filePath)}:{methodName}():{lineNumber}] (LogAnalyzer) - {message}");
        }

        public void LogWarn(string message,
            [CallerFilePath] string filePath = "",
            [CallerMemberName] string methodName = "",
            [CallerLineNumber] int lineNumber = 0)
        {
            _log.Warn($"[{ThreadId,3}] [{Path.GetFileName(filePath)}:{methodName}():{lineNumber}] - {message}");
        }
    }
}
