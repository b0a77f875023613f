/*
 * Sends the instrument's health status to the suite as a periodic heartbeat on a long-running
 * background task. StartWorker creates a fresh cancellation source and launches the loop, and
 * StopWorker cancels it so the loop exits at its next check. On each pass the loop rereads the lab
 * automation settings from the cache. It skips sending while the feature is disabled or the suite
 * is disconnected, and otherwise gets the status and posts it through the API service. After a
 * successful send it waits the heartbeat interval, and after a skip or a failure it waits the
 * default waiting time.
 */
using Flash.Features.Business.LabAutomation.Core.HeartBeat;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Utils.Time;
using Talbetra.Flash.Common.Logger;
using Flash.Features.Business.LabAutomation.Abstractions;

namespace Flash.Features.Business.LabAutomation.Core.Workers;

public class LabAutomationHeartBeatWorker
{
    private const string WORKER_PREFIX = $"{nameof(LabAutomation)} - HeartBeatWorker -";

    private readonly IInstrumentHealthStatusService _healthStatusService;
    private readonly ILabAutomationApiService _labAutomationApiService;
    private readonly ISuiteConnectionStatusService _suiteConnectionStatus;
    private readonly ICacheService _cacheService;
    private readonly ICSWLogger _logger;
    private readonly IDelayer _delayer;
    /// <summary>
    /// A new source is created on each StartWorker call. The loop polls it and StopWorker cancels
    /// it.
    /// </summary>
    private CancellationTokenSource? _cts;

    public LabAutomationHeartBeatWorker(
        ISuiteConnectionStatusService suiteConnectionStatus,
        IInstrumentHealthStatusService healthStatusService,
        ILabAutomationApiService labAutomationApiService,
        ICacheService cacheService,
        ICSWLogger logger,
        IDelayer delayer)
    {
        _labAutomationApiService = labAutomationApiService;
        _suiteConnectionStatus = suiteConnectionStatus;
        _healthStatusService = healthStatusService;
        _cacheService = cacheService;
        _delayer = delayer;
        _logger = logger;
    }

    /// <summary>
    /// These properties read the settings from the cache on every access, so changed values apply
    /// from the next loop pass. For example, a HeartbeatIntervalInSeconds of 30 gives a 30-second
    /// wait after a successful send.
    /// </summary>
    public bool IsLabAutomationEnable => _cacheService.GetApplicationSettingsConfigJson().LabAutomation.Enable;
    public TimeSpan Interval => TimeSpan.FromSeconds(_cacheService.GetApplicationSettingsConfigJson().LabAutomation.HeartbeatIntervalInSeconds);
    public TimeSpan DefaultInterval => TimeSpan.FromSeconds(_cacheService.GetApplicationSettingsConfigJson().LabAutomation.DefaultWorkerWaitingTime);

    public void StopWorker()
    {
        if (!_cts!.IsCancellationRequested)
        {
            _cts.Cancel();
        }
    }

    public void StartWorker()
    {
        _cts = new CancellationTokenSource();
        // The task is not awaited. CancellationToken.None means the start itself cannot be
        // cancelled, so stopping relies on the loop watching _cts.
        _ = Task.Factory.StartNew(WorkerLoop, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Current);
    }

    private async Task WorkerLoop()
    {
        while (_cts?.IsCancellationRequested == false)
        {
            if (!IsLabAutomationEnable || _suiteConnectionStatus.IsConnected == false)
            {
                _logger.LogInfo($"{WORKER_PREFIX} send status skipped, waiting {DefaultInterval}s. " +
                                $"{nameof(IsLabAutomationEnable)}:{IsLabAutomationEnable}, " +
                                $"IsSuiteConnected:{_suiteConnectionStatus.IsConnected}");
                await _delayer.DelayAsync(DefaultInterval, _cts!.Token);
                continue;
            }

            var status = _healthStatusService.GetInstrumentStatus();
            // Checked again after reading the status so that no heartbeat is sent once a stop has
            // been requested.
            if (_cts.IsCancellationRequested)
            {
                break;
            }

            var isSuccessful = await _labAutomationApiService.SendInstrumentStatusAsync(status);

            if (isSuccessful)
            {
                await _delayer.DelayAsync(Interval, _cts.Token);
            }
            else
            {
                await _delayer.DelayAsync(DefaultInterval, _cts.Token);
            }
        }

        _logger.LogInfo($"{WORKER_PREFIX} finished. CancellationTokenRequested: {_cts?.IsCancellationRequested}");
    }
}
