/*
 * Periodically polls NorvoLio health and records whether the master is healthy in the shared
 * INorvoLioStatus. Start creates a timer that fires after one second and then at the configured
 * interval. Each tick runs TimerCallback, which calls the health service and sets the status to
 * false on null data or any exception. A static semaphore lets one callback run at a time across
 * all instances. After disposing the timer, Stop waits on that semaphore, so it returns only once
 * any running callback has finished.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Flash.NorvoLio.Client.Helpers;
using Flash.NorvoLio.Client.Services.Interfaces;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using log4net;
using Talbetra.Flash.Common.Logger;

namespace Flash.NorvoLio.Client.Worker
{
    public class NorvoLioStatusSynchronizerWorker
    {
        /// <summary>
        /// Static, so it is shared by every worker instance; its single permit means only one
        /// callback runs at a time.
        /// </summary>
        private static readonly SemaphoreSlim _syncHandler = new SemaphoreSlim(1, 1);

        private readonly ICacheService _cacheService;
        private readonly ICSWLogger _logger;
        private readonly INorvoLioHealthService _healthService;
        private readonly INorvoLioStatus _norvoLioStatus;
        /// <summary>
        /// Guards _timer and _stopped between Start, Stop and the callback.
        /// </summary>
        private readonly object _syncStartStop = new object();
        private bool _stopped;
        private Timer _timer;

        public NorvoLioStatusSynchronizerWorker(
            ICSWLogger logger,
            INorvoLioHealthService healthService,
            ICacheService cacheService,
            INorvoLioStatus norvoLioStatus)
        {
            _logger = logger;
            _healthService = healthService;
            _cacheService = cacheService;
            _norvoLioStatus = norvoLioStatus;
        }

        public void Start()
        {
            lock (_syncStartStop)
            {
                // Start and Stop must alternate; a second Start, or a Stop without a prior Start,
                // throws.
                if (_timer != null)
                {
                    throw new InvalidOperationException("Worker is already running.");
                }

                _stopped = false;
                var interval = GetIntervalFromConfig();
                _timer = new Timer(async _ => await TimerCallback(), null, TimeSpan.FromSeconds(1), interval);
            }
        }

        public void Stop()
        {
            _logger.LogDebug("Stopping worker, begin");
            lock (_syncStartStop)
            {
                if (_timer == null)
                {
                    throw new InvalidOperationException("Cannot stop worker while not running.");
                }

                // Set before the timer is disposed, so a callback already queued sees it and
                // returns without polling.
                _stopped = true;
                _timer.Dispose();
                _timer = null;
            }

            // Taking and at once releasing the permit blocks until any in-flight callback
            // completes.
            _syncHandler.Wait();
            _syncHandler.Release();
            _logger.LogInfo("Worker stopped.");
        }

        private TimeSpan GetIntervalFromConfig()
        {
            var norvoLioSettings = _cacheService.GetNorvoLioSettingsConfigJson();
            // Read once in Start; a changed setting takes effect only after Stop and Start.
            var interval = norvoLioSettings.StatusUpdaterIntervalInSeconds;
            return TimeSpan.FromSeconds(interval);
        }

        private async Task TimerCallback()
        {
            // Waits only 10 ms; if a previous tick still holds the permit, this tick is skipped
            // and logged as reentrancy.
            var semaphoreTaken = await _syncHandler.WaitAsync(new TimeSpan(0, 0, 0, 0, 10));
            try
            {
                if (semaphoreTaken)
                {
                    lock (_syncStartStop)
                    {
                        if (_stopped)
                        {
                            return;
                        }
                    }

                    try
                    {
                        var norvoLioStatus = await _healthService.GetAsync();
                        // A null response or any missing level on the way to IsHealthy counts as
                        // unhealthy.
                        var isMasterHealthy = norvoLioStatus?.Entries?.MasterStatus?.IsHealthy ?? false;
                        _norvoLioStatus.Set(isMasterHealthy);
                    }
                    catch (Exception e)
                    {
                        _logger.LogException("Can't get health status.", e);
                        _norvoLioStatus.Set(false);
                    }

                    _logger.LogDebug("Finished TimerCallback");
                }
                else
                {
                    _logger.LogWarn("Attempt to reentrancy in TimerCallback");
                }
            }
            catch (Exception e)
            {
                _logger.LogException("Exception occurred in timer handler.", e);
                // Gives log4net up to 250 ms to flush buffered appenders.
                LogManager.Flush(250);
            }
            finally
            {
                // Releases only when the permit was acquired, including on the early return for a
                // stopped worker.
                if (semaphoreTaken)
                {
                    _syncHandler.Release();
                }
            }
        }
    }
}
