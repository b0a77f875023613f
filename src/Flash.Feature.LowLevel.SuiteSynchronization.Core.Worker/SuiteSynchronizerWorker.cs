/*
 * Background service that keeps the activity and audit-trail synchronizers running side by side.
 * On a long-running task, the loop starts a new RunAsync for each synchronizer only when its
 * previous pass has completed. It then waits until either pass finishes, sleeps a configured
 * period and handles suspend mode before the next iteration. The boolean results of the passes are
 * not inspected. Cancelling stoppingToken ends the loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Flash.Common.WorkerBase;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Utils.Time;
using Talbetra.Flash.Common.Logger;

namespace Flash.Feature.LowLevel.SuiteSynchronization.Core.Worker
{
    public sealed class SuiteSynchronizerWorker : SuspendableBackgroundService
    {
        private readonly IActivitySynchronizer _activitySynchronizer;
        private readonly IAuditTrailSynchronizer _auditTrailSynchronizer;
        private readonly TimeSpan _delayBetweenIterations;

        public SuiteSynchronizerWorker(ICacheService cacheService, ICSWLogger logger,
            IAuditTrailSynchronizer auditTrailSynchronizer,
            IActivitySynchronizer activitySynchronizer,
            IDelayer delayer)
            : base(logger, delayer)
        {
            _auditTrailSynchronizer = auditTrailSynchronizer;
            _activitySynchronizer = activitySynchronizer;

            var synchronizationSettings = cacheService.GetApplicationSettingsConfigJson().SoftwareSuite.Synchronization;

            // SleepPeriodBeforeRetry is read as milliseconds and sets the pause after each
            // iteration.
            _delayBetweenIterations = TimeSpan.FromMilliseconds(synchronizationSettings.SleepPeriodBeforeRetry);
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // LongRunning asks for a dedicated thread. CancellationToken.None keeps the start
            // itself from being cancelled. Unwrap returns the async loop's own task instead of the
            // outer Task<Task>.
            return Task.Factory.StartNew(() => WorkerLoop(stoppingToken), CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Current).Unwrap();
        }

        private async Task WorkerLoop(CancellationToken stoppingToken)
        {
            Logger.LogInfo(ComposeLogMessage("started synchronization loop..."));

            try
            {
                // Both tasks start out completed, so the first iteration launches both
                // synchronizers.
                var auditTrailSynchronizerTask = Task.CompletedTask;
                var activitySynchronizerTask = Task.CompletedTask;

                while (!stoppingToken.IsCancellationRequested)
                {
                    if (activitySynchronizerTask.IsCompleted)
                    {
                        activitySynchronizerTask = _activitySynchronizer.RunAsync(stoppingToken);
                    }

                    if (auditTrailSynchronizerTask.IsCompleted)
                    {
                        auditTrailSynchronizerTask = _auditTrailSynchronizer.RunAsync(stoppingToken);
                    }

                    // Returns when either pass finishes; the other keeps running and is not
                    // restarted until it completes. A slow audit-trail pass can therefore overlap
                    // several activity passes.
                    await Task.WhenAny(activitySynchronizerTask, auditTrailSynchronizerTask);

                    // On cancellation this throws TaskCanceledException, which the catch below
                    // swallows.
                    await Task.Delay(_delayBetweenIterations, stoppingToken);

                    await HandleSuspendMode(stoppingToken);
                }
            }
            catch (TaskCanceledException)
            {
                //ignore
            }
            catch (Exception ex)
            {
                Logger.LogException(ComposeUnhandledExceptionMessage(), ex);
                // Rethrown after logging so the failure reaches the hosting service.
                throw;
            }
            finally
            {
                if (stoppingToken.IsCancellationRequested)
                {
                    Logger.LogDebug(ComposeLogMessage("cancellation token requested."));
                }

                Logger.LogDebug(ComposeLogMessage("finished synchronization loop."));
            }
        }
    }
}
