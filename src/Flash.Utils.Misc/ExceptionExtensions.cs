/*
 * Small helpers: exception text for logs, a megabyte-to-byte conversion and a call wrapper that
 * hands any exception to a handler.
 */
using System;
using System.Text;

namespace Flash.Utils.Misc.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The text a log line carries for an exception: empty for none, else its type, message,
        /// sender, stack trace and inner exceptions.
        /// </summary>
        public static string PrepareCSWLog(this Exception exception, object sender = null)
        {
            if (exception == null)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            if (sender != null)
            {
                builder.Append(" Sender: ").Append(sender.GetType().FullName).Append('.');
            }

            // Follows the InnerException chain to its end, writing each exception's type, message
            // and stack trace on new lines after the sender part.
            for (var current = exception; current != null; current = current.InnerException)
            {
                builder.Append(Environment.NewLine)
                    .Append(current.GetType().FullName).Append(": ").Append(current.Message)
                    .Append(Environment.NewLine).Append(current.StackTrace);
            }

            return builder.ToString();
        }
    }

    public static class UnitsExtension
    {
        public static long MbToBytes(long megabytes)
        {
            // Uses binary megabytes, so 5 gives 5 × 1024 × 1024 = 5242880.
            return megabytes * 1024 * 1024;
        }
    }
}

namespace Flash.Utils.Misc
{
    public static class MiscUtils
    {
        public static void TryCatchAction(Action action, Action<Exception> onException)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                // An exception thrown by onException itself is not caught here.
                onException(e);
            }
        }
    }
}
