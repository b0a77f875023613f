/*
 * Keeps the suite connection checked in the background: every two seconds it runs the connection
 * test and then time synchronization, on a task marked long-running. Communication failures
 * (socket, timeout, invalid operation, HTTP request) are logged as warnings, the rest of that tick
 * is skipped, and a cache purge is requested for the next tick. Any other exception, and any
 * cancellation, is rethrown and ends the loop. The purge request is cleared only after a tick
 * finishes without an exception.
 */
using System.Net.Sockets;
using Talbetra.Flash.Common.Logger;
using Flash.Features.LowLevel.SuiteConnectionTesting.Core.Extensions;
using Flash.Features.LowLevel.TimeSynchronization.Abstractions;
using Flash.Storages.Cache.Abstractions;
using Flash.Utils.Time.PeriodicTimer;
using Microsoft.Extensions.Hosting;

namespace Flash.Features.LowLevel.SuiteConnectionTesting.Core.Worker;

public class SuiteConnectionSustainerWorker : BackgroundService
{
    private const int TEST_INTERVAL_SECONDS = 2;

    private readonly ISuiteConnectionWorkerService _workerService;
    private readonly IPeriodicTimerCreator _timerFactory;
    private readonly ITimeSynchronizationHelper _timeSynchronizationHelper;
    private readonly ICacheService _cacheService;
    private readonly ICSWLogger _logger;

    public SuiteConnectionSustainerWorker(ISuiteConnectionWorkerService workerService, IPeriodicTimerCreator timerFactory, ITimeSynchronizationHelper timeSynchronizationHelper, ICacheService cacheService, ICSWLogger logger)
    {
        _workerService = workerService;
        _timerFactory = timerFactory;
        _timeSynchronizationHelper = timeSynchronizationHelper;
        _cacheService = cacheService;
        _logger = logger;
    }

    protected override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        _logger.LogDebug("Suite connection keeper started.");
        // LongRunning hints that the loop should get its own thread instead of holding a pool
        // thread. StartNew with an async lambda returns a Task<Task>, so Unwrap is needed for the
        // returned task to complete when WorkerLoop ends rather than when it first yields.
        return Task.Factory.StartNew(() => WorkerLoop(cancellationToken), 
                                     cancellationToken, 
                                     TaskCreationOptions.LongRunning, TaskScheduler.Current).Unwrap();
        
    }

    private async Task WorkerLoop(CancellationToken cancellationToken)
    {
        // Carries the result of one tick into the next, so a failure on tick N causes the purge at
        // the start of tick N+1.
        bool requestCacheClearNextLoop = false;
            
        PeriodicTimerWrapper periodicTimer = _timerFactory.CreateTimer(TEST_INTERVAL_SECONDS);
            
        // The loop ends when the wait returns false or throws on cancellation.
        while (await periodicTimer.WaitForNextTickAsync(cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            try
            {
                // The purge runs before the new test, so expired entries and entries whose key
                // contains that text are dropped before the next attempt to reach the suite.
                if (requestCacheClearNextLoop)
                {
                    _cacheService.ClearIf(cacheItem => cacheItem.Value.IsExpired ||
                                                       cacheItem.Key.Contains("QIAmatics"));
                }

                await _workerService.DoTest(cancellationToken);

                // Time synchronization runs only on ticks where DoTest did not throw, because
                // every handled failure skips to the next tick.
                await _timeSynchronizationHelper.SynchronizeTime(cancellationToken);
            }
            catch(OperationCanceledException e)
            {
                // Both branches rethrow. Only the log level shows whether cancellation came from
                // this worker's token or from somewhere else.
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger.LogDebug(e, "Operation was canceled because of BetterBox PCs shutdown.");
                    throw;
                }
                _logger.LogError(e, "Operation was canceled by itself, that should not happen! Cannot recover!");
                throw;
            }
            catch(SocketException socketException)
            {
                _logger.LogWarning(socketException, "Socket exception - Probably suite PC is gone.");
                requestCacheClearNextLoop = true;
                continue;
            }
            catch (Exception e)
            {
                // This also catches the InvalidOperationException that DoTest throws for a
                // connected but incompatible suite. An incompatible suite is therefore logged as a
                // warning and requests a purge on every tick.
                if (e is TimeoutException or InvalidOperationException)
                {
                    _logger.LogWarning(e, "Server hiccup? The request could not be processed.");
                    requestCacheClearNextLoop = true;
                    continue;
                }
                
                if (e is HttpRequestException httpEx)
                {
                    _logger.LogWarning(httpEx, "Error occurred during communication.");
                    requestCacheClearNextLoop = true;
                    continue;
                }

                _logger.LogError(e, "Error occurred in suite connection keeper worker");
                throw;
            }
            // Reached only when the whole tick succeeded, so one clean tick turns the purge off
            // again.
            requestCacheClearNextLoop = false;
        }
            
        _logger.LogTrace("Suite connection keeper finished.");
    }
}
