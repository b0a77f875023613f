/*
 * Base for hosted workers whose loop can be paused on request. Suspend and Resume flip a volatile
 * flag and log the change. The derived loop must call HandleSuspendMode to honour the flag. Log
 * messages are prefixed with the concrete worker's type name.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Flash.Utils.Time;
using Microsoft.Extensions.Hosting;
using Talbetra.Flash.Common.Logger;

namespace Flash.Common.WorkerBase
{
    /// <summary>
    /// A background worker whose loop can be suspended: while suspended, <see cref="HandleSuspendMode"/> waits.
    /// </summary>
    public abstract class SuspendableBackgroundService : BackgroundService
    {
        private static readonly TimeSpan SuspendCheckPeriod = TimeSpan.FromSeconds(1);

        private readonly IDelayer _delayer;
        /// <summary>
        /// Volatile, so the polling loop sees a flag set from another thread without a lock.
        /// </summary>
        private volatile bool _isSuspended;

        protected SuspendableBackgroundService(ICSWLogger logger, IDelayer delayer)
        {
            Logger = logger;
            _delayer = delayer;
        }

        protected ICSWLogger Logger { get; }

        public void Suspend()
        {
            _isSuspended = true;
            Logger.LogInfo(ComposeLogMessage("suspended."));
        }

        public void Resume()
        {
            _isSuspended = false;
            Logger.LogInfo(ComposeLogMessage("resumed."));
        }

        protected async Task HandleSuspendMode(CancellationToken cancellationToken)
        {
            // Checks once a second, so a Resume takes effect up to a second later. Cancellation
            // also ends the wait.
            while (_isSuspended && !cancellationToken.IsCancellationRequested)
            {
                await _delayer.DelayAsync(SuspendCheckPeriod, cancellationToken);
            }
        }

        protected string ComposeLogMessage(string message)
        {
            return $"{GetType().Name}: {message}";
        }

        protected string ComposeUnhandledExceptionMessage()
        {
            return ComposeLogMessage("unhandled exception, the worker stops.");
        }
    }
}
