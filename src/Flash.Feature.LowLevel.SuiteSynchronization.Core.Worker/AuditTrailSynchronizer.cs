/*
 * Works through the queue of audit trail synchronization tasks once per RunAsync call. It checks
 * that the audit trail connection is available, loads the queued tasks and hands each one to
 * ProcessTask in turn, which reports the task to the suite synchronization service. A fresh DI
 * scope supplies the repositories and services for each run, and ProcessTask uses them for retry
 * counting, delays and final state changes. Retry limits and delays are read once from cached
 * application settings at construction. RunAsync returns false when the connection is unavailable
 * or an unexpected exception escapes, and true when a pass completes or is cancelled.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Flash.Connectors.SuiteConnector.Abstractions.Api.AuditTrail;
using Flash.DataModel.Database.Enums;
using Flash.DataModel.Suite;
using Flash.Feature.LowLevel.SuiteSynchronization.Core.Exceptions;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;
using Flash.Feature.LowLevel.SuiteSynchronization.Abstractions;
using Flash.Storages.Entities.LegacyModel;
using Flash.Storages.Entities.Repositories.Interfaces;
using Flash.Utils.Time;
using Talbetra.Flash.Common.Logger;
using Microsoft.Extensions.DependencyInjection;

namespace Flash.Feature.LowLevel.SuiteSynchronization.Core.Worker
{
    public sealed class AuditTrailSynchronizer : IAuditTrailSynchronizer
    {
        /// <summary>
        /// When set, ProcessTask leaves every task untouched: it is not counted, not reported and
        /// its state is not changed.
        /// </summary>
        private readonly bool _isSimulationMode;
        private readonly ICSWLogger _logger;
        private readonly IDelayer _delayer;
        private readonly int _maxRetryNumber;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// This wait is used only when the connection check fails; PingPeriodBeforeRetry is read as
        /// milliseconds.
        /// </summary>
        private readonly TimeSpan _delayBetweenSuiteConnectionsCheck;
        /// <summary>
        /// Seconds to wait before any attempt whose counter, read before the update, is above 1.
        /// </summary>
        private readonly int _retryDelayAfterFirstFailed;

        public AuditTrailSynchronizer(IServiceProvider serviceProvider, ICSWLogger logger, ICacheService cacheService,
            ISoftwareSuiteConfiguration softwareSuiteConfiguration, IDelayer delayer)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
            _delayer = delayer;
            _isSimulationMode = softwareSuiteConfiguration.SimulationMode;

            // Settings are copied here once, so later changes to the cached settings do not reach
            // this instance.
            var synchronizationSettings = cacheService.GetApplicationSettingsConfigJson().SoftwareSuite.Synchronization;

            _maxRetryNumber = synchronizationSettings.MaxRetryNumber;
            _retryDelayAfterFirstFailed = synchronizationSettings.RetryDelayAfterFirstFailedSeconds;
            _delayBetweenSuiteConnectionsCheck = TimeSpan.FromMilliseconds(cacheService.GetApplicationSettingsConfigJson().SoftwareSuite.Synchronization.PingPeriodBeforeRetry);
        }

        public async Task<bool> RunAsync(CancellationToken cancellationToken)
        {
            // Yielding first returns control to the caller before any synchronous work such as
            // scope creation runs.
            await Task.Yield();

            try
            {
                // The scope is disposed when RunAsync returns, so the resolved services live for a
                // single pass only.
                using var scope = _serviceProvider.CreateScope();

                cancellationToken.ThrowIfCancellationRequested();

                var flashTaskRepository = scope.ServiceProvider.GetRequiredService<IFlashTaskRepository>();
                var syncTaskRepository = scope.ServiceProvider.GetRequiredService<ISynchronizationTaskRepository>();
                var suiteSyncService = scope.ServiceProvider.GetRequiredService<ISuiteSynchronizationService>();
                var auditTrailConnectionVerifier = scope.ServiceProvider.GetRequiredService<IAuditTrailConnectionVerifier>();

                // When the connection is unavailable, the delay runs before returning, so each
                // false result of this kind takes at least that period.
                if (!await auditTrailConnectionVerifier.IsAvailableAsync())
                {
                    _logger.LogWarn($"AuditTrail connection is not available. AuditTrail synchronization queue will wait.");

                    await _delayer.DelayAsync(_delayBetweenSuiteConnectionsCheck, cancellationToken);
                    
                    return false;
                }

                // The queue is materialized once, so tasks queued after this point wait for the
                // next run.
                var queuedAuditTrailTasks = flashTaskRepository.GetOnlyAuditTrailQueuedTasks().ToArray();

                cancellationToken.ThrowIfCancellationRequested();

                foreach (var task in queuedAuditTrailTasks)
                {
                    var auditTrailTask = task as IFlashAuditTrailTask;

                    await ProcessTask(auditTrailTask, syncTaskRepository, suiteSyncService, cancellationToken);

                    // Cancellation is checked only between tasks, so a task already in progress
                    // finishes; the exception is caught below and the pass returns true.
                    cancellationToken.ThrowIfCancellationRequested();
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                //do nothing
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogException("Exception", ex);
                return false;
            }
        }
        
        /// <summary>
        /// Handles one task and turns most failures into either a retry callback or a Failure
        /// state, so one bad task does not stop the loop in RunAsync.
        /// </summary>
        private async Task ProcessTask(IFlashAuditTrailTask auditTrailTask, ISynchronizationTaskRepository syncTaskRepository, ISuiteSynchronizationService suiteSyncService, CancellationToken cancellationToken)
        {
            try
            {
                if (_isSimulationMode)
                {
                    // nothing to do
                }
                else
                {
                    // The repository returns the counter value from before the increment. With
                    // _maxRetryNumber = 3, a value of 1 goes straight to reporting, 2 waits and
                    // then reports, and 3 waits and then throws, so even the attempt that exceeds
                    // the limit waits first.
                    var counterBeforeUpdate = await syncTaskRepository.UpdateCounterAsync(auditTrailTask.GetId());

                    if (counterBeforeUpdate > 1)
                    {
                        await _delayer.DelayAsync(TimeSpan.FromSeconds(_retryDelayAfterFirstFailed), cancellationToken);

                        //In cases then data synchronization in progress flow using simulation mode and cancellation is raised - cancel synchronization;
                        //if token is still available - continue data synchronization running (data synchronization means the run 
                        //in the server in no simulation mode and the simhost runs this data synchronization task and wait for it termination).
                        if (cancellationToken.IsCancellationRequested)
                        {
                            // Returning here leaves the state unchanged, so the task stays queued.
                            return;
                        }
                    }

                    if (counterBeforeUpdate >= _maxRetryNumber)
                    {
                        // The exception is caught below, which marks the task Failure without
                        // reporting it.
                        throw new SynchronizationTaskRetryCountExceededException($"SynchronizationTask was cancelled because it tries to be transferred {_maxRetryNumber} times." +
                                                                                 $" TaskType: {auditTrailTask.GetType().Name} -> {auditTrailTask.SynchronizationAudit}. Task id: {auditTrailTask.GetId()}");
                    }

                    // If the report returns false, the state stays as it is and the task remains
                    // queued, but the counter has already been incremented toward the limit.
                    var reported = await suiteSyncService.ReportAuditTrailTaskAsync(auditTrailTask);
                    if(reported)
                        await syncTaskRepository.ChangeStateAsync(auditTrailTask.GetId(), SynchronizationStatusEnum.Success);
                }
            }
            catch (SynchronizationTaskRetryCountExceededException exceededRetryCountException)
            {
                _logger.LogError($"Something wrong while processing AuditTrail task.", exceededRetryCountException);
                await syncTaskRepository.ChangeStateAsync(auditTrailTask.GetId(), SynchronizationStatusEnum.Failure);
            }
            catch (HttpRequestException requestException)
            {
                // A request with no status code, such as a connection failure, is treated as
                // transient: the retry callback runs and the state is left unchanged.
                if (!requestException.StatusCode.HasValue)
                {
                    _logger.LogException("For AuditTrail task " + auditTrailTask.GetUuid() + " HttpRequestException occur with undefined StatusCode. Synchronization attempt of task " + auditTrailTask.GetUuid() + "  will be repeated", requestException);
                    ((IFlashTaskAction)auditTrailTask).OnRetryTask?.Invoke();
                    return;
                }

                switch (requestException.StatusCode)
                {
                    // These statuses are treated as transient, so the task keeps its queued state
                    // for a later attempt.
                    case HttpStatusCode.UseProxy:
                    case HttpStatusCode.Unauthorized:
                    case HttpStatusCode.Forbidden:
                    case HttpStatusCode.ProxyAuthenticationRequired:
                    case HttpStatusCode.RequestTimeout:
                    case HttpStatusCode.InternalServerError:
                    case HttpStatusCode.BadGateway:
                    case HttpStatusCode.ServiceUnavailable:
                    case HttpStatusCode.GatewayTimeout:
                    {
                        _logger.LogError("AudiTrail service is unavailable. Synchronization attempt of task " + auditTrailTask.GetUuid() + "  will be repeated");
                        ((IFlashTaskAction)auditTrailTask).OnRetryTask?.Invoke();
                        return;
                    }
                    
                    // Any other status, for example 400 or 404, is treated as final: the cancel
                    // callback runs and the task is marked Failure.
                    default:
                    {
                        _logger.LogError($"Something wrong while processing AuditTrail task.", requestException);
                        ((IFlashTaskAction)auditTrailTask).OnCancelTask?.Invoke();
                        await syncTaskRepository.ChangeStateAsync(auditTrailTask.GetId(), SynchronizationStatusEnum.Failure);
                    }
                    return;
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // stopped while waiting to retry: the task stays queued for the next run
            }
            catch (Exception ex)
            {
                // This also covers an OperationCanceledException raised while the token itself is
                // not cancelled, and such a task is marked Failure.
                _logger.LogError($"Something wrong while processing AuditTrail task.", ex);
                await syncTaskRepository.ChangeStateAsync(auditTrailTask.GetId(), SynchronizationStatusEnum.Failure);
            }
        }
    }
}
