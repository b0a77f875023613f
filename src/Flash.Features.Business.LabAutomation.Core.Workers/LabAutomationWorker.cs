/*
 * Polls a lab automation API for the next command on a background loop, runs it through the lab
 * automation service and sends back the acknowledge the service returns. The loop works only while
 * the feature is enabled in cached settings and the suite is connected; otherwise it waits the
 * default interval. An acknowledge that fails to send is kept with its command id. It is resent
 * while the API still returns that same command and dropped once a different or empty command
 * appears. WaitUntilDone separately polls a condition with a tick period, a timeout and a parent
 * token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Flash.Features.Business.LabAutomation.Abstractions;
using Flash.Features.Business.LabAutomation.Abstractions.Commands;
using Flash.Features.Business.LabAutomation.Abstractions.Configurations.ConfigurationModels;
using Flash.Features.Business.LabAutomation.Abstractions.Models;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Utils.Time;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.LabAutomation.Core.Workers;

public sealed class LabAutomationWorker
{
    private const string WORKER_PREFIX = "LabAutomation - LabAutomationWorker -";
    private readonly ISuiteConnectionStatusService _suiteConnectionStatus;
    private readonly ILabAutomationApiService _labAutomationApiService;
    private readonly ILabAutomationService _labAutomationService;
    private readonly ICacheService _cacheService;
    private readonly ICSWLogger _logger;
    private readonly IDelayer _delayer;
    /// <summary>
    /// Created by StartWorker and read by StopWorker and the loop, so StartWorker must run first.
    /// </summary>
    private CancellationTokenSource _cts;
    /// <summary>
    /// The acknowledge not yet confirmed by the API, paired with _commandIdToPendingAcknowledge;
    /// the two are always cleared together.
    /// </summary>
    private AcknowledgeBase _pendingAcknowledge = null;
    /// <summary>
    /// Remembers whether the last poll was empty, so the empty-command message is logged only when
    /// a command turns into none.
    /// </summary>
    private bool _wasNextCommandEmpty = false;

    private Guid _commandIdToPendingAcknowledge = Guid.Empty;

    public LabAutomationWorker(
        ISuiteConnectionStatusService suiteConnectionStatus,
        ILabAutomationApiService labAutomationApiService,
        ILabAutomationService labAutomationService,
        ICacheService cacheService,
        ICSWLogger logger,
        IDelayer delayer)
    {
        _labAutomationApiService = labAutomationApiService;
        _suiteConnectionStatus = suiteConnectionStatus;
        _labAutomationService = labAutomationService;
        _cacheService = cacheService;
        _delayer = delayer;
        _logger = logger;
    }

    /// <summary>
    /// These settings are read from the cache on every access, so a change takes effect on the next
    /// loop pass.
    /// </summary>
    public bool IsLabAutomationEnable => _cacheService.GetApplicationSettingsConfigJson().LabAutomation.Enable;
    public TimeSpan Interval => TimeSpan.FromSeconds(_cacheService.GetApplicationSettingsConfigJson().LabAutomation.RepeatIntervalInSeconds);
    public TimeSpan DefaultInterval => TimeSpan
        .FromSeconds(_cacheService.GetApplicationSettingsConfigJson().LabAutomation.DefaultWorkerWaitingTime);

    public void StartWorker()
    {
        _cts = new CancellationTokenSource();
        // The task start itself is not cancellable; only _cts stops the loop, checked at the top
        // of each pass and after the poll delay.
        Task.Factory.StartNew(() => WorkerLoop(), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Current);
    }

    public void StopWorker()
    {
        if (!_cts.IsCancellationRequested)
        {
            _cts.Cancel();
        }
    }

    private async Task WorkerLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            if (!IsLabAutomationEnable || !_suiteConnectionStatus.IsConnected)
            {
                _logger.LogInfo(
                    $"{WORKER_PREFIX} check next command skipped, waiting {DefaultInterval}s. " +
                    $"{nameof(IsLabAutomationEnable)}:{IsLabAutomationEnable}, IsSuiteConnected:{_suiteConnectionStatus.IsConnected}");
                await _delayer.DelayAsync(DefaultInterval, _cts.Token);
                continue;
            }

            await _delayer.DelayAsync(Interval, _cts.Token);
            if (_cts.IsCancellationRequested) break;
            try
            {
                NextCommandResult command = await _labAutomationApiService.GetNextCommandAsync();
                bool isNextCommandEmpty = command == NextCommandResult.EmptyObject();
                if (_pendingAcknowledge is not null)
                {
                    // When the API still returns the command whose acknowledge is pending, control
                    // falls through to SendPendingAcknowledge, retrying the acknowledge instead of
                    // running the command again.
                    if (isNextCommandEmpty || command.Id != _commandIdToPendingAcknowledge)
                    {
                        _logger.LogInfo(
                            $"{WORKER_PREFIX} Current command in RobotQueue is different thant lately processed one or there is no command at all, " +
                            $"probably last acknowledge was processed on SuiteSide despite error, no need to resend it. " +
                            $"Clearing lately pending acknowledge for {_pendingAcknowledge.EventType}, Id: {_commandIdToPendingAcknowledge}.");

                        _commandIdToPendingAcknowledge = Guid.Empty;
                        _pendingAcknowledge = null;
                        continue;
                    }
                }
                else
                {
                    if (isNextCommandEmpty && !_wasNextCommandEmpty)
                    {
                        _logger.LogInfo($"LabAutomation - LabAutomationWorker - Suite has not return any command.");
                    }

                    _wasNextCommandEmpty = isNextCommandEmpty;
                    if (isNextCommandEmpty) continue;

                    _logger.LogInfo($"{WORKER_PREFIX} next command taken: {command.Type}, Id: {command.Id}");
                    if (_cts.IsCancellationRequested) break;

                    _pendingAcknowledge = await _labAutomationService.ProceedNextAutomationCommandAsync(command, _cts.Token);
                    // The id is stored right after the service returns, so a failed send can be
                    // matched against the next poll.
                    _commandIdToPendingAcknowledge = command.Id;

                    if (_pendingAcknowledge == null)
                    {
                        _logger.LogInfo($"LabAutomation - LabAutomationWorker - loop skipped, waiting " +
                            $"{command.Type} - no acknowledge, so acknowledge will be not send.");
                        _commandIdToPendingAcknowledge = Guid.Empty;
                        continue;
                    }
                }

                await SendPendingAcknowledge();
            }
            catch (Exception exception)
            {
                // Exceptions from the API or the service are logged and the loop goes on; any
                // pending acknowledge set before the throw stays for the next pass.
                _logger.LogException($"LabAutomation - LabAutomationWorker - Exception in lab automation worker loop.", exception);
            }
        }

        _logger.LogInfo($"{WORKER_PREFIX} finished. CancellationTokenRequested: {_cts.IsCancellationRequested}");
    }

    private async Task SendPendingAcknowledge()
    {
        AcknowledgeCommandResult acknowledgeResult = await _labAutomationApiService
            .AcknowledgeCommandAsync(_commandIdToPendingAcknowledge, _pendingAcknowledge);

        // State is cleared only when the API reports completion; otherwise the acknowledge stays
        // pending for the next poll.
        if (acknowledgeResult.IsCompleted)
        {
            _commandIdToPendingAcknowledge = Guid.Empty;
            _pendingAcknowledge = null;
        }
    }
}

/// <summary>
/// Each Wait call makes a fresh link to the parent token and a fresh timeout source, so one
/// instance can serve several waits in turn.
/// </summary>
public sealed class WaitUntilDone : IDisposable
{
    private readonly PeriodicTimer _timer;
    private readonly CancellationToken _parentToken;
    private CancellationTokenSource? _parentCts = null;

    public WaitUntilDone(TimeSpan period, CancellationToken token)
    {
        _timer = new PeriodicTimer(period);
        _parentToken = token;
    }

    public async Task Wait(Func<bool> func, TimeSpan? timeout = null)
    {
        timeout ??= Timeout.InfiniteTimeSpan;
        _parentCts = CancellationTokenSource.CreateLinkedTokenSource(_parentToken);
        using CancellationTokenSource timeoutCts = new CancellationTokenSource((TimeSpan)timeout);
        using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_parentCts.Token, timeoutCts.Token);
        try
        {
            while (await _timer.WaitForNextTickAsync(linkedCts.Token))
            {
                // func runs once per tick, so even a condition already true is seen only after the
                // first period elapses.
                if (func())
                {
                    _parentCts.Cancel();
                    break;
                }
            }
        }
        catch (Exception)
        {
            // Timeout is checked before parent cancellation, so if both fired the caller gets
            // TimeoutException; any other exception is rethrown unchanged.
            if (timeoutCts.Token.IsCancellationRequested)
            {
                throw new TimeoutException();
            }

            if (_parentCts.Token.IsCancellationRequested)
            {
                throw new OperationCanceledException();
            }

            throw;
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
        _parentCts?.Dispose();
    }
}
