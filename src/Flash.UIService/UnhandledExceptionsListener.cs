/*
 * Reports unhandled AppDomain exceptions and unobserved task exceptions to standard error and to a
 * persistent logger supplied by the caller. SubscribeToEvents stores the logger and attaches both
 * handlers. Each handler dumps the sender, exception type, message and stack trace, the handling
 * thread's details and a termination notice, then flushes log4net. A shared lock keeps concurrent
 * reports from interleaving on the console and from racing with a logger change.
 */
using Flash.UIService.Helpers;
using Flash.Utils.Misc.Extensions;
using log4net;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Flash.UIService
{
    internal static class UnhandledExceptionsListener
    {
        /// <summary>
        /// Receives a prepared message and whether it is an error; both handlers always pass true.
        /// </summary>
        public delegate void PersistentLogger(string message, bool isError);

        private static PersistentLogger persistentLogger = (_, _) => { };
        private static readonly object sync = new object();

        private const string MESSAGE_CLR_TERMINATING = "CLR is terminating.";

        /// <summary>
        /// Each call attaches the handlers again, so calling twice reports every exception twice. A
        /// null logger throws before any handler is attached.
        /// </summary>
        public static void SubscribeToEvents(PersistentLogger logger)
        {
            lock (sync)
                persistentLogger = logger ?? throw new ArgumentNullException(nameof(logger));

            AppDomain.CurrentDomain.UnhandledException += AppDomainHandler;
            TaskScheduler.UnobservedTaskException += TaskSchedulerHandler;
        }

        private static void AppDomainHandler(object sender, UnhandledExceptionEventArgs e)
        {
            lock (sync)
            {
                Exception exception = e.ExceptionObject as Exception;
                DumpExceptionDetailsToConsole(exception, sender);
                DumpExceptionDetailsToLogger(exception, sender);

                DumpThreadInfo();

                // The termination notice is written only when the event reports that the runtime
                // is ending.
                if (e.IsTerminating)
                    DumpClrTerminationMessage();

                // Gives log4net up to 250 ms to write buffered entries before the process may end.
                LogManager.Flush(250); // Workaround to try to not lose the log content before app termination 
            }
        }

        private static void TaskSchedulerHandler(object sender, UnobservedTaskExceptionEventArgs e)
        {
            lock (sync)
            {
                // Uses the first inner exception when there is one, so the report names the
                // underlying failure rather than the wrapper.
                Exception exception = e.Exception.InnerException ?? e.Exception;
                DumpExceptionDetailsToConsole(exception, sender);
                DumpExceptionDetailsToLogger(exception, sender);

                DumpThreadInfo();

                // Here the termination notice is written unconditionally, with no check of the
                // event arguments.
                DumpClrTerminationMessage();
                LogManager.Flush(250); // Workaround to try to not lose the log content before app termination 
            }
        }

        private static void DumpExceptionDetailsToConsole(Exception exception, object sender)
        {
            ConsoleHelper.ErrorWriteHeaderLn("Unhandled exception occurred");
            ConsoleHelper.ErrorWriteLn();

            ConsoleHelper.ErrorWriteColor("Sender: ", ConsoleColor.DarkYellow);
            // A null sender is printed as n/a.
            ConsoleHelper.ErrorWriteColor(sender?.GetType().FullName ?? "n/a", ConsoleColor.Red);
            ConsoleHelper.ErrorWriteLn();

            ConsoleHelper.ErrorWriteColor("Ex. Type: ", ConsoleColor.DarkYellow);
            ConsoleHelper.ErrorWriteColor(exception.GetType().FullName, ConsoleColor.Red);
            ConsoleHelper.ErrorWriteLn();

            ConsoleHelper.ErrorWriteColor("Message: ", ConsoleColor.DarkYellow);
            ConsoleHelper.ErrorWriteColor(exception.Message ?? "n/a", ConsoleColor.Cyan);
            ConsoleHelper.ErrorWriteLn();
            ConsoleHelper.ErrorWriteLn();

            ConsoleHelper.ErrorWriteColor("Stack Trace: ", ConsoleColor.DarkYellow);
            ConsoleHelper.ErrorWriteLn();
            ConsoleHelper.ErrorWriteColor(exception.StackTrace ?? "n/a", ConsoleColor.Gray);
            ConsoleHelper.ErrorWriteLn();
        }

        private static void DumpExceptionDetailsToLogger(Exception exception, object sender)
        {
            // The message that PrepareCSWLog builds from the exception and sender goes to the
            // stored logger, flagged as an error.
            persistentLogger(exception.PrepareCSWLog(sender), true);
        }

        private static void DumpThreadInfo()
        {
            Thread thread = Thread.CurrentThread;

            ConsoleHelper.ErrorWriteLn();
            ConsoleHelper.ErrorWriteColor("Handler Thread:", ConsoleColor.DarkYellow);
            ConsoleHelper.ErrorWriteLn();

            ConsoleHelper.ErrorWriteColor("Name: ", ConsoleColor.DarkGray);
            ConsoleHelper.ErrorWriteColor(thread.Name ?? "n/a", ConsoleColor.Gray);
            ConsoleHelper.ErrorWriteLn();

            ConsoleHelper.ErrorWriteColor("Managed Id: ", ConsoleColor.DarkGray);
            // Environment.CurrentManagedThreadId gives the managed id of the thread running this
            // handler.
            ConsoleHelper.ErrorWriteColor(Environment.CurrentManagedThreadId.ToString(), ConsoleColor.Gray);
            ConsoleHelper.ErrorWriteLn();

            ConsoleHelper.ErrorWriteColor("Priority: ", ConsoleColor.DarkGray);
            ConsoleHelper.ErrorWriteColor(thread.Priority.ToString(), ConsoleColor.Gray);
            ConsoleHelper.ErrorWriteLn();

            ConsoleHelper.ErrorWriteColor("Background: ", ConsoleColor.DarkGray);
            ConsoleHelper.ErrorWriteColor(thread.IsBackground.ToString(), ConsoleColor.Gray);
            ConsoleHelper.ErrorWriteLn();

            ConsoleHelper.ErrorWriteColor("From Thread Pool: ", ConsoleColor.DarkGray);
            ConsoleHelper.ErrorWriteColor(thread.IsThreadPoolThread.ToString(), ConsoleColor.Gray);
            ConsoleHelper.ErrorWriteLn();
        }

        private static void DumpClrTerminationMessage()
        {
            ConsoleHelper.ErrorWriteLn();
            ConsoleHelper.ErrorWriteColorLn(MESSAGE_CLR_TERMINATING, ConsoleColor.Magenta);

            ConsoleHelper.ErrorWriteLn();
            // The notice also goes to the persistent logger, so it is recorded next to the
            // exception entry.
            persistentLogger(MESSAGE_CLR_TERMINATING, true);
        }
    }
}
