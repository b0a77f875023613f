/*
 * Declares a logger with a check for each level and one method per level. Each method also takes
 * the caller's file, member and line, which the compiler fills in at the call site. The default
 * members map other call shapes onto those core methods: warnings, traces, critical messages and
 * exception-first calls are rebuilt as plain messages. The two Error overloads fill positional
 * {Name} placeholders before logging at error level.
 */
using System;
using System.Runtime.CompilerServices;

namespace Talbetra.Flash.Common.Logger
{
    public interface ICSWLogger
    {
        bool IsDebugEnabled { get; }
        bool IsWarnEnabled { get; }
        bool IsInfoEnabled { get; }
        bool IsErrorEnabled { get; }
        bool IsFatalEnabled { get; }

        /// <summary>
        /// The compiler supplies filePath, methodName and lineNumber from the call site unless the
        /// caller passes them explicitly.
        /// </summary>
        void LogDebug(string message,
            [CallerFilePath] string filePath = "",
            [CallerMemberName] string methodName = "",
            [CallerLineNumber] int lineNumber = 0);

        void LogError(string message, Exception ex = null,
            [CallerFilePath] string filePath = "",
            [CallerMemberName] string methodName = "",
            [CallerLineNumber] int lineNumber = 0);

        void LogException(string additionalInfo, Exception ex, int errorCode = 0,
            [CallerFilePath] string filePath = "",
            [CallerMemberName] string methodName = "",
            [CallerLineNumber] int lineNumber = 0);

        void LogInfo(string message,
            [CallerFilePath] string filePath = "",
            [CallerMemberName] string methodName = "",
            [CallerLineNumber] int lineNumber = 0);

        void LogInfoForLogAnalyzer(string message,
            [CallerFilePath] string filePath = "",
            [CallerMemberName] string methodName = "",
            [CallerLineNumber] int lineNumber = 0);

        void LogWarn(string message,
            [CallerFilePath] string filePath = "",
            [CallerMemberName] string methodName = "",
            [CallerLineNumber] int lineNumber = 0);

        // Call shapes some callers use; they go to the members above.
        void LogWarning(string message,
            [CallerFilePath] string filePath = "",
            [CallerMemberName] string methodName = "",
            [CallerLineNumber] int lineNumber = 0)
            => LogWarn(message, filePath, methodName, lineNumber);

        /// <summary>
        /// The exception's message follows the given message after one space, so a null exception
        /// leaves the message with a trailing space.
        /// </summary>
        void LogWarning(Exception ex, string message,
            [CallerFilePath] string filePath = "",
            [CallerMemberName] string methodName = "",
            [CallerLineNumber] int lineNumber = 0)
            => LogWarn($"{message} {ex?.Message}", filePath, methodName, lineNumber);

        /// <summary>
        /// With additionalInfo "Read failed", errorCode 5 and exception message "Timeout", the text
        /// is "Read failed. ErrorCode 5. Timeout". With errorCode 0 it is "Read failed. Timeout".
        /// </summary>
        void LogExceptionAsWarning(string additionalInfo, Exception ex, int errorCode = 0,
            [CallerFilePath] string filePath = "",
            [CallerMemberName] string methodName = "",
            [CallerLineNumber] int lineNumber = 0)
            => LogWarn($"{additionalInfo}.{(errorCode != 0 ? $" ErrorCode {errorCode}." : "")} {ex?.Message}", filePath, methodName, lineNumber);

        /// <summary>
        /// Trace goes out at debug level and critical goes out at error level without an exception,
        /// so neither has a level or check of its own.
        /// </summary>
        void LogTrace(string message,
            [CallerFilePath] string filePath = "",
            [CallerMemberName] string methodName = "",
            [CallerLineNumber] int lineNumber = 0)
            => LogDebug(message, filePath, methodName, lineNumber);

        void LogCritical(string message,
            [CallerFilePath] string filePath = "",
            [CallerMemberName] string methodName = "",
            [CallerLineNumber] int lineNumber = 0)
            => LogError(message, null, filePath, methodName, lineNumber);

        /// <summary>
        /// When message is null, the exception's own message is logged in its place.
        /// </summary>
        void LogError(Exception ex, string message = null,
            [CallerFilePath] string filePath = "",
            [CallerMemberName] string methodName = "",
            [CallerLineNumber] int lineNumber = 0)
            => LogError(message ?? ex?.Message, ex, filePath, methodName, lineNumber);

        void LogDebug(Exception ex, string message,
            [CallerFilePath] string filePath = "",
            [CallerMemberName] string methodName = "",
            [CallerLineNumber] int lineNumber = 0)
            => LogDebug($"{message} {ex?.Message}", filePath, methodName, lineNumber);

        // message templates: each {Name} takes the next argument
        void Error(string template, params object[] args)
            => LogError(FillTemplate(template, args));

        /// <summary>
        /// Both Error overloads call LogError from inside this interface, so the caller data that
        /// arrives is this interface's file, the member name "Error" and the line here, not the
        /// original caller's.
        /// </summary>
        void Error(Exception ex, string template, params object[] args)
            => LogError(FillTemplate(template, args), ex);

        /// <summary>
        /// The pattern matches any word in braces, and the matches take the arguments by position,
        /// whatever the names are. "Moved {Axis} to {Pos}" with ("X", 5) gives "Moved X to 5". With
        /// only "X" it gives "Moved X to {Pos}". Surplus arguments are ignored, and a null argument
        /// becomes empty text.
        /// </summary>
        private static string FillTemplate(string template, object[] args)
        {
            // The lambda captures index and advances it on each match, so the matches use up the
            // arguments from left to right.
            int index = 0;
            return System.Text.RegularExpressions.Regex.Replace(template, @"\{\w+\}", m => index < args.Length ? $"{args[index++]}" : m.Value);
        }
    }
}
