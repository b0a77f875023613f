/*
 * Passes instrument messages to a log4net logger, mapping verbose to Debug and exceptions to
 * Fatal. Exception logging falls back in steps: if the first Fatal call throws, a second attempt
 * logs text built by helpers that catch their own failures, and any further failure goes to the
 * console.
 */
using System;
using InstrumentFunctions;
using log4net;

namespace Flash.Features.LowLevel.Logging.Core.Instrument
{
    internal class InstrumentLogger : IInstrumentLogger
    {
        private readonly ILog _log;

        public InstrumentLogger(ILog log)
        {
            _log = log;
        }

        public void LogError(string message)
        {
            _log.Error(message);
        }

        public void LogException(Exception exception)
        {
            try
            {
                // The message and stack trace go into the text, and the exception object is passed
                // to log4net as well.
                _log.Fatal($"Message: {exception.Message} - StackTrace: {exception.StackTrace}", exception);
            }
            catch (Exception addError)
            {
                // The fallback entry is attempted before the console note, so the log may still
                // get the details.
                LogFatalErrorSafe(exception);
                Console.WriteLine($"An error occurred while adding fatal log entry. {addError}");
            }
        }

        private void LogFatalErrorSafe(Exception exception)
        {
            try
            {
                var details = GetExceptionDetailsSafe(exception);
                _log.Fatal(details);
            }
            catch (Exception addError)
            {
                Console.WriteLine(addError);
            }
        }

        private static string GetExceptionDetailsSafe(Exception exception)
        {
            try
            {
                // A null exception yields a fixed text instead of a NullReferenceException.
                return exception?.ToString() ?? "Exception object is null";
            }
            catch (Exception getDetailsError)
            {
                // If ToString itself throws, the type name and message are put together instead.
                return $"An exception type: '{GetTypeSafe(exception)}': Message: '{exception?.Message}'. Exception details are not available because '{getDetailsError.Message}'";
            }
        }

        private static string GetTypeSafe(Exception exception)
        {
            try
            {
                return exception?.GetType().Name ?? "(null)";
            }
            catch (Exception getTypeError)
            {
                return $"Type cannot be evaluated because {getTypeError.Message}";
            }
        }

        public void LogInfo(string message)
        {
            _log.Info(message);
        }

        public void LogVerbose(string message)
        {
            _log.Debug(message);
        }

        public void LogWarn(string msg)
        {
            _log.Warn(msg);
        }
    }
}
