/*
 * Runs a background loop started by StartWorker and stopped through a cancellation token: the
 * repository is created once when the loop begins, a purge pass runs at once and then once a day.
 * Failures are logged and the loop goes on; cancellation ends it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Flash.Features.Business.TemporaryDataCleaners.Abstractions;
using Flash.Storages.Entities.Repositories.Interfaces;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.TemporaryDataCleaners.Core
{
    /// <summary>
    /// Once a day removes from the database the synchronization tasks (and their notifications) that were purged
    /// more than <see cref="RetentionInDays" /> days ago.
    /// </summary>
    public sealed class TemporaryDataCleanerWorker : ITemporaryDataCleanerWorker
    {
        public const int RetentionInDays = 30;

        private static readonly TimeSpan Period = TimeSpan.FromDays(1);

        private readonly Func<ISynchronizationTaskRepository> _syncTaskRepositoryFactory;
        private readonly ICSWLogger _logger;
        private readonly object _sync = new();
        /// <summary>
        /// Null until the first start and never reset, so once started, a further StartWorker
        /// throws even after StopWorker.
        /// </summary>
        private CancellationTokenSource _cts;

        public TemporaryDataCleanerWorker(Func<ISynchronizationTaskRepository> syncTaskRepositoryFactory, ICSWLogger logger)
        {
            _syncTaskRepositoryFactory = syncTaskRepositoryFactory;
            _logger = logger;
        }

        public void StartWorker()
        {
            lock (_sync)
            {
                if (_cts != null)
                    throw new InvalidOperationException("Worker already started.");

                _cts = new CancellationTokenSource();
                CancellationToken token = _cts.Token;
                // The token is passed to Task.Run too, so a stop before the task begins means the
                // loop never runs.
                Task.Run(() => WorkerLoop(token), token);
            }
        }

        public void StopWorker()
        {
            lock (_sync)
            {
                _cts?.Cancel();
            }
        }

        private async Task WorkerLoop(CancellationToken token)
        {
            ISynchronizationTaskRepository repository = _syncTaskRepositoryFactory();
            while (!token.IsCancellationRequested)
            {
                try
                {
                    int removed = await repository.RemoveOldPurgedTasksAsync(RetentionInDays, token);
                    _logger.LogInfo($"Temporary data cleaner removed {removed} purged synchronization tasks.");
                }
                catch (OperationCanceledException)
                {
                    // A cancel during removal ends the loop without logging a failure.
                    return;
                }
                catch (Exception e)
                {
                    _logger.LogException("Temporary data cleaner failed.", e);
                }

                // WaitOne returns as soon as the token is cancelled, so a stop takes effect
                // without waiting out the day; the wait blocks a pool thread meanwhile.
                token.WaitHandle.WaitOne(Period);
            }
        }
    }
}
