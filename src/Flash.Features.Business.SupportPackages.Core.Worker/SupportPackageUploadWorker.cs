/*
 * Background worker that, on a configured daily, weekly or monthly interval, generates a support
 * package through the support package service and records a synchronization task pointing at the
 * zip. StartWorker validates the configured frequency and starts a background thread running
 * WorkerLoop. StopWorker cancels the shared token source, which wakes the loop's wait and makes it
 * exit and dispose that source. The loop wakes every PingFrequency seconds and skips when the next
 * scheduled time hasn't arrived or an upload task is already waiting. Otherwise it calls DoWork
 * and advances the schedule by one interval.
 */
using Flash.Configuration;
using Flash.Features.Business.SupportPackages.Abstractions;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Storages.Entities.LegacyModel;
using Flash.Storages.Entities.Models;
using Flash.Storages.Entities.Repositories.Interfaces;
using Talbetra.Flash.Common.Logger;
using Flash.Utils.Misc;
using Flash.Utils.Time;
using System;
using System.Globalization;
using System.Threading;

namespace Flash.Features.Business.SupportPackages.Core.Worker
{
    internal sealed class SupportPackageUploadWorker : ISupportPackageUploadWorker
    {
        private readonly Func<ISynchronizationTaskRepository> _syncTaskRepositoryFactory;

        private readonly ICSWLogger _logger;

        private readonly object _sync = new object();
        private readonly ISystemClock _systemClock;
        private readonly ISupportPackageService _supportPackageService;
        private readonly SupportPackageConfigJson _config;

        /// <summary>
        /// Set to the construction time, so the first package is due at the first wake-up after the
        /// initial ping wait.
        /// </summary>
        private DateTime _nextUploadSchedule;

        private Thread _thread;
        private CancellationTokenSource _cts;

        public SupportPackageUploadWorker(ISupportPackageService supportPackageService,
            Func<ISynchronizationTaskRepository> syncTaskRepositoryFactory,
            ISystemClock systemClock,
            ICacheService cacheService,
            ICSWLogger logger)
        {
            _supportPackageService = supportPackageService;
            _syncTaskRepositoryFactory = syncTaskRepositoryFactory;
            _systemClock = systemClock;
            _config = cacheService.GetSupportPackageSettings();
            _logger = logger;
            _nextUploadSchedule = _systemClock.UtcNow;
        }

        /// <summary>
        /// Null when the configured integer isn't a defined enum value; StartWorker treats null as
        /// a configuration error.
        /// </summary>
        private SupportPackageUploadFrequency? UploadFrequency => (Enum.IsDefined(typeof(SupportPackageUploadFrequency), _config.UploadFrequency) ? (SupportPackageUploadFrequency)_config.UploadFrequency : null);

        public void StartWorker()
        {
            lock (_sync)
            {
                _logger.LogInfo("Start worker requested");

                // The source is created before the frequency checks, so once StartWorker has run,
                // even with uploads disabled or misconfigured, a second call throws.
                if (_cts != null)
                    throw new InvalidOperationException("Worker already started.");

                _cts = new CancellationTokenSource();

                if (UploadFrequency == SupportPackageUploadFrequency.Disabled)
                {
                    _logger.LogInfo("Support package upload worker is disabled in config.");
                    return;
                }

                if (UploadFrequency is null)
                {
                    _logger.LogError("Incorrect Upload Frequency in config. Worker loop will not start.");
                    return;
                }

                _thread = ThreadHelper.CreateBgThread(WorkerLoop, "Support Package Uploader");

                _logger.LogInfo($"Starting Worker Loop, upload frequency: {UploadFrequency}");
                _thread.Start();
            }
        }

        public void StopWorker()
        {
            lock (_sync)
            {
                if (_cts.IsCancellationRequested)
                {
                    throw new InvalidOperationException("Stop worker already requested");
                }

                _logger.LogInfo("Requesting worker to stop...");
                _cts.Cancel();
            }
        }

        /// <summary>
        /// Monthly is a fixed 30 days, not a calendar month. Any other value, including Disabled or
        /// null, throws.
        /// </summary>
        private TimeSpan CalculateUploadInterval()
        {
            return UploadFrequency switch
            {
                SupportPackageUploadFrequency.Daily => TimeSpan.FromDays(1),
                SupportPackageUploadFrequency.Weekly => TimeSpan.FromDays(7),
                SupportPackageUploadFrequency.Monthly => TimeSpan.FromDays(30),
                _ => throw new ArgumentOutOfRangeException(nameof(UploadFrequency), UploadFrequency, "Unsupported upload frequency.")
            };
        }

        private void CreateSynchronizationTask(DateTime fromDate, DateTime toDate, string path, ISynchronizationTaskRepository syncTaskRepository)
        {
            // Parameter4 stores the range as two dates joined by a comma, formatted with the
            // configured pattern or the default, always in invariant culture so the text doesn't
            // vary with the machine's locale.
            string dateFormat = _config.SuiteAdapterDateFormat ?? "MM/d/yyyy HH:mm:ss.fffff";
            syncTaskRepository.CreateAsync(new SynchronizationTask
            {
                SynchronizationActivity = DataModel.Database.Enums.SynchronizationActivityEnum.SupportPackageUpload,
                SynchronizationStatus = DataModel.Database.Enums.SynchronizationStatusEnum.WaitingForProcess,
                Path = path,
                RunStepId = -1,
                Parameter4 = fromDate.ToString(dateFormat, CultureInfo.InvariantCulture) + "," + toDate.ToString(dateFormat, CultureInfo.InvariantCulture)
            }).GetAwaiter().GetResult();
        }

        private bool IsItTimeForNextCheck()
        {
            return _systemClock.UtcNow >= _nextUploadSchedule;
        }

        private static bool IsTaskAlreadyScheduled(ISynchronizationTaskRepository syncTaskRepository)
        {
            // Blocks on the async count. A failure surfaces here and is caught and logged by
            // WorkerLoop, which then waits for the next ping.
            int count = syncTaskRepository.GetScheduledSupportPackageUploadTasksCountAsync().Result;
            return count > 0;
        }

        private void WorkerLoop()
        {
            _logger.LogInfo("Worker loop started.");
            var syncTaskRepository = _syncTaskRepositoryFactory();
            while (true)
            {
                // Waits PingFrequency seconds or until StopWorker cancels the token, whichever
                // comes first.
                _cts.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(_config.PingFrequency));

                if (_cts.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    // While a task is already waiting, the schedule isn't advanced, so the check
                    // repeats every ping until the repository count drops to zero.
                    if (!IsItTimeForNextCheck() || IsTaskAlreadyScheduled(syncTaskRepository))
                    {
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Something went wrong while checking for scheduled tasks. {ex.Message}", ex);
                    continue;
                }

                // Checked again because the repository query can take time and cancellation may
                // have arrived meanwhile.
                if (_cts.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    DoWork(syncTaskRepository);
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Something went wrong while processing the task. {ex.Message}", ex);
                }
                finally
                {
                    // Advanced from the previous scheduled time, not from now, and even when
                    // DoWork threw. With a daily schedule of 00:00 and work finishing at 00:05,
                    // the next run is due at 00:00 the next day.
                    _nextUploadSchedule += CalculateUploadInterval();
                }
            }
            _cts.Dispose();
            _logger.LogInfo("Exiting worker loop.");
        }

        private void DoWork(ISynchronizationTaskRepository syncTaskRepository)
        {
            var nowDate = _systemClock.UtcNow;
            // The window is one interval plus 30 minutes. For a daily run at 12:00 it spans 11:30
            // the previous day to 12:00, overlapping the previous window by half an hour.
            var since = nowDate - CalculateUploadInterval() - TimeSpan.FromMinutes(30);
            var packageResult = _supportPackageService.GeneratePackage(since, nowDate);
            // If the worker was stopped during generation, no task is recorded for the package
            // just built.
            if (_cts.IsCancellationRequested) { return; }
            if (packageResult.IsSuccess)
            {
                CreateSynchronizationTask(since, nowDate, packageResult.PackagePath, syncTaskRepository);
            }
        }
    }
}
