/*
 * Takes queued synchronization tasks from the repository and sends each to the Software Suite
 * through the suite synchronization service, then records the outcome as a task state. RunAsync is
 * one pass of the queue: it creates a DI scope, resolves the repositories and service, stops early
 * when the suite is not connected, and otherwise runs every queued task through the counting
 * overload of ProcessTask. That overload counts attempts, waits before repeated attempts, and
 * cancels tasks over the retry limit before handing off to the dispatching overload. The
 * dispatching overload maps each failure type or HTTP status to either a retry callback or a
 * cancel callback plus an error state. ProcessTaskImmediatelyAsync calls the dispatching overload
 * directly, so it skips the attempt counting and the delay.
 */
using System.IO;
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Flash.Configuration;
using Flash.Connectors.SuiteConnector.Abstractions.Dtos.Enums;
using Flash.Connectors.SuiteConnector.Abstractions.Dtos.Exceptions;
using Flash.DataModel.Database.Enums;
using Flash.DataModel.Database.Interface;
using Flash.DataModel.Suite;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;
using Flash.Feature.LowLevel.SuiteSynchronization.Abstractions;
using Flash.Feature.LowLevel.SuiteSynchronization.Core.Exceptions;
using Flash.Feature.LowLevel.SuiteSynchronization.Core.Interfaces;
using Talbetra.Flash.Common.Logger;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Storages.Entities.Exceptions;
using Flash.Storages.Entities.LegacyModel;
using Flash.Storages.Entities.Repositories.Interfaces;
using Flash.Utils.Time;

namespace Flash.Feature.LowLevel.SuiteSynchronization.Core.Worker;

public sealed class ActivitySynchronizer : IActivitySynchronizer
{
    private readonly ICSWLogger _logger;
    private readonly IDelayer _delayer;
    private readonly IServiceProvider _serviceProvider;
    private readonly ISuiteConnectionStatusService _suiteConnectionStatus;
    /// <summary>
    /// Wait used when the suite is disconnected before the pass returns; the setting is read as
    /// milliseconds.
    /// </summary>
    private readonly TimeSpan _delayBetweenSuiteConnectionsCheck;
    /// <summary>
    /// Limit compared with the value returned by UpdateCounterAsync; at or above it the task is
    /// cancelled instead of sent.
    /// </summary>
    private readonly int _maxRetryCount;
    /// <summary>
    /// Wait in seconds before each attempt whose counter value is above 1; it is also quoted in
    /// retry log messages.
    /// </summary>
    private readonly int _retryDelayAfterFirstFailedInSeconds;

    public ActivitySynchronizer(
        IDelayer delayer,
        ICacheService cacheService,
        IServiceProvider serviceProvider,
        ICSWLogger logger,
        ISuiteConnectionStatusService suiteConnectionStatus)
    {
        _delayer = delayer;
        _serviceProvider = serviceProvider;
        _logger = logger;
        _suiteConnectionStatus = suiteConnectionStatus;
        // Settings are read once here, so changes to the cached configuration after construction
        // do not affect this instance.
        SoftwareSuiteSynchronizationSettings synchSettings = cacheService.GetApplicationSettingsConfigJson().SoftwareSuite.Synchronization;
        _delayBetweenSuiteConnectionsCheck = TimeSpan.FromMilliseconds(synchSettings.PingPeriodBeforeRetry);
        _maxRetryCount = synchSettings.MaxRetryNumber;
        _retryDelayAfterFirstFailedInSeconds = synchSettings.RetryDelayAfterFirstFailedSeconds;
    }

    /// <summary>
    /// One pass over the queue. It returns false when the suite is disconnected, when a queued task
    /// cannot be deserialized, or when an unexpected error escapes. It returns true after a full
    /// pass or on cancellation. Errors from a single task are logged and the loop moves on to the
    /// next task.
    /// </summary>
    public async Task<bool> RunAsync(CancellationToken cancellationToken)
    {
        // Yielding first makes the caller get the Task back before any synchronous repository or
        // service work runs.
        await Task.Yield();

        try
        {
            using IServiceScope scope = _serviceProvider.CreateScope();
            cancellationToken.ThrowIfCancellationRequested();

            IFlashTaskRepository flashTaskRepository = scope.ServiceProvider.GetRequiredService<IFlashTaskRepository>();
            ISynchronizationTaskRepository syncTaskRepository = scope.ServiceProvider.GetRequiredService<ISynchronizationTaskRepository>();
            ISuiteSynchronizationService suiteSyncService = scope.ServiceProvider.GetRequiredService<ISuiteSynchronizationService>();

            // Connection status is read once, so the not-transferred check and the early exit
            // below both see the same value.
            bool isSuiteConnected = _suiteConnectionStatus.IsConnected;
            cancellationToken.ThrowIfCancellationRequested();

            // Runs before the disconnected check, so this check also happens on passes that send
            // nothing.
            suiteSyncService.CheckNotTransferredSynchronizationTasks(flashTaskRepository, isSuiteConnected);
            cancellationToken.ThrowIfCancellationRequested();

            if (!isSuiteConnected)
            {
                _logger.LogWarn("Suite connection is not available. Suite synchronization queue will wait.");
                await _delayer.DelayAsync(_delayBetweenSuiteConnectionsCheck, cancellationToken);
                return false;
            }

            IEnumerable<IFlashTaskParam> queuedTasks;
            try
            {
                // Deserialization failure of one stored task aborts the whole read; the failing
                // task is moved to an error state so the next pass can read the rest of the queue.
                queuedTasks = flashTaskRepository.GetAllQueuedTasksWithoutAuditTrail();
            }
            catch (NotSupportedTaskException notSupportedTaskException)
            {
                _logger.LogError($"Canceling task with ID {notSupportedTaskException.TaskTaskId} due to deserialization failure.", notSupportedTaskException);
                await syncTaskRepository.ChangeStateAsync(notSupportedTaskException.TaskTaskId, SynchronizationStatusEnum.Suite_ErrorUnknownTaskType);
                return false;
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Declared outside the loop, but it is reassigned at the start of every iteration.
            // That reassignment includes null for tasks that are not IDisposable, so the finally
            // block only disposes the current task.
            IDisposable? disposable = null;
            foreach (IFlashTaskParam taskParam in queuedTasks)
            {
                int taskId = taskParam.GetId();
                try
                {
                    disposable = taskParam as IDisposable;
                    await ProcessTask(taskParam, syncTaskRepository, suiteSyncService, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException e)
                {
                    _logger.LogException($"Operation was canceled {cancellationToken.IsCancellationRequested}", e);
                    return true;
                }
                catch (UpdatePurgeDateException e)
                {
                    _logger.LogException($"Fail to update synchronization tasks {taskId}. Failed to update synchronization task purged data. No such entity with id {taskId} in database", e);
                }
                catch (SynchronizationTaskChangeStateException e)
                {
                    _logger.LogException($"Fail to update synchronization tasks {taskId}. Database row was not affected after save.", e);
                }
                catch (Exception e)
                {
                    _logger.LogException("During processing synchronization task unhandled exception was thrown.", e);
                }
                finally
                {
                    // Runs on success, failure and the cancellation return; DisposeSafe keeps a
                    // failing Dispose from stopping the loop.
                    DisposeSafe(disposable);
                }
            }

            return true;
        }
        catch (OperationCanceledException e)
        {
            // Cancellation raised outside the per-task loop, for example during scope setup or the
            // disconnected wait, is also reported as true.
            _logger.LogException($"Operation was canceled {cancellationToken.IsCancellationRequested}", e);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogException("Exception occurred while processing activity task.", ex);
            return false;
        }
    }

    /// <summary>
    /// Sends one task outside the queue pass in a scope of its own. It skips the attempt counter,
    /// the retry delay and the retry limit, takes no cancellation token, and only logs failures.
    /// </summary>
    public async Task ProcessTaskImmediatelyAsync(IFlashTaskParam task)
    {
        using IServiceScope scope = _serviceProvider.CreateScope();
        ISynchronizationTaskRepository syncTaskRepository = scope.ServiceProvider.GetRequiredService<ISynchronizationTaskRepository>();
        ISuiteSynchronizationService suiteSyncService = scope.ServiceProvider.GetRequiredService<ISuiteSynchronizationService>();

        int taskId = task.GetId();
        try
        {
            _logger.LogInfo($"Process synchronization task  {taskId} immediately");
            await ProcessTask(task, syncTaskRepository, suiteSyncService);
        }
        catch (UpdatePurgeDateException e)
        {
            _logger.LogException($"Fail to update synchronization tasks {taskId}. Failed to update synchronization task purged data. No such synchronization task with id {taskId} in database", e);
        }
        catch (SynchronizationTaskChangeStateException e)
        {
            _logger.LogException($"Fail to update synchronization tasks {taskId}. Database row was not affected after save.", e);
        }
        catch (Exception e)
        {
            _logger.LogException("During processing synchronization task unhandled exception was thrown.", e);
        }
    }

    /// <summary>
    /// Builds the log text for a task that will not be retried. For example, isWebException true
    /// with "StatusCode: NotFound" gives "Cannot reach Software Suite. StatusCode: NotFound - Task
    /// mark as invalid. (id, uuid, runStepId, taskType), " followed by the task's values.
    /// </summary>
    private static string ComposeOnCancelTaskMessage(bool isWebException, string errorInformation, IFlashTaskParam task)
    {
        string prefix = isWebException ? "Cannot reach Software Suite. " : string.Empty;
        return $"{prefix}{errorInformation} - Task mark as invalid. " +
               $"(id, uuid, runStepId, taskType), {task.GetId()}, {task.GetUuid()}, {task.GetRunStepId()}, {GetTaskTypeName(task)}";
    }

    /// <summary>
    /// Same layout as the cancel message, but the text says the task will be retried after the
    /// configured number of seconds.
    /// </summary>
    private string ComposeOnRetryTaskMessage(bool isWebException, string errorInformation, IFlashTaskParam task)
    {
        string prefix = isWebException ? "Cannot reach Software Suite. " : string.Empty;
        return $"{prefix}{errorInformation} - Sending of the task will be retry after {_retryDelayAfterFirstFailedInSeconds} seconds. " +
               $"(id, uuid, runStepId, taskType), {task.GetId()}, {task.GetUuid()}, {task.GetRunStepId()}, {GetTaskTypeName(task)}";
    }

    /// <summary>
    /// Uses the runtime class name, not the interface the task was matched on.
    /// </summary>
    private static string GetTaskTypeName(IFlashTaskParam task)
    {
        return task.GetType().Name;
    }

    /// <summary>
    /// Counting front end for the queue pass. For example, with a limit of 3: a counter value of 1
    /// sends at once, 2 waits then sends, and 3 waits then throws, so the task is cancelled and set
    /// to Suite_ErrorUnknownTaskType.
    /// </summary>
    private async Task ProcessTask(IFlashTaskParam task, ISynchronizationTaskRepository syncTaskRepository, ISuiteSynchronizationService suiteSyncService,
        CancellationToken cancellationToken)
    {
        try
        {
            int counterBeforeUpdate = await syncTaskRepository.UpdateCounterAsync(task.GetId());
            // The first attempt goes out without delay; every later attempt waits first.
            if (counterBeforeUpdate > 1)
            {
                await _delayer.DelayAsync(TimeSpan.FromSeconds(_retryDelayAfterFirstFailedInSeconds), cancellationToken);
                // If cancellation was requested during the wait, the method returns without
                // sending and without changing the task state.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
            }

            if (counterBeforeUpdate >= _maxRetryCount)
            {
                // Thrown here and caught just below, so an exceeded limit follows the same cancel
                // path as any other failure in this block.
                throw new SynchronizationTaskRetryCountExceededException(
                    $"SynchronizationTask was cancelled because it tries to be transferred {_maxRetryCount} times." +
                    $" TaskType: {GetTaskTypeName(task)}. Task id: {task.GetId()}");
            }
        }
        catch (TaskCanceledException e)
        {
            // A cancelled delay counts as a retry: the task state is left unchanged.
            _logger.LogError(ComposeOnRetryTaskMessage(true, "Cause: " + e.Message, task), e);
            ((IFlashTaskAction)task).OnRetryTask?.Invoke();
            return;
        }
        catch (Exception e)
        {
            // Any other error here, including repository failures and the retry limit, cancels the
            // task and marks it as an error.
            _logger.LogError(ComposeOnCancelTaskMessage(false, "During processing synchronization task Unhandled exception occurs: " + e.Message, task), e);
            ((IFlashTaskAction)task).OnCancelTask?.Invoke();
            await syncTaskRepository.ChangeStateAsync(task.GetId(), SynchronizationStatusEnum.Suite_ErrorUnknownTaskType);
            return;
        }

        // The sending itself is not given the token, so a send that has already started is not
        // interrupted by cancellation.
        await ProcessTask(task, syncTaskRepository, suiteSyncService);
    }

    /// <summary>
    /// Logs any exception from Dispose and swallows it, so disposal never ends the caller's loop or
    /// hides its result.
    /// </summary>
    private void DisposeSafe(IDisposable? disposable)
    {
        try
        {
            disposable?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogException($"Error during disposing, {disposable?.GetType()}", ex);
        }
    }

    /// <summary>
    /// Dispatches the task to the matching suite call, then sets Suite_InProgress. Each failure
    /// kind decides between a retry and a cancel: retries only invoke OnRetryTask and leave the
    /// state alone, while cancels invoke OnCancelTask where shown and set
    /// Suite_ErrorUnknownTaskType.
    /// </summary>
    private async Task ProcessTask(IFlashTaskParam task, ISynchronizationTaskRepository syncTaskRepository, ISuiteSynchronizationService suiteSyncService)
    {
        try
        {
            Console.WriteLine($"ActivitySynchronizer :: {task.GetType().Name}, Uuid: {task.GetUuid()}, ToString: {task}");
            // Cases are tested in order, so a task that matches several interfaces goes to the
            // first matching case. A type that matches no case makes no call but is still set to
            // Suite_InProgress below.
            switch (task)
            {
                case IFlashImageToUpload uploadImageTask:
                    await suiteSyncService.RunFlashImageUploadAsync(uploadImageTask);
                    break;
                case IFlashImageTransferStateNotification imagingTaskNotification:
                    await suiteSyncService.RunFlashImagingNotificationAsync(imagingTaskNotification);
                    break;
                case IFlashNotification taskNotification:
                    await suiteSyncService.RunFlashNotificationAsync(taskNotification);
                    break;
                case IFlashRegisterInstrument:
                    await suiteSyncService.RunFlashRegisterInstrumentAsync();
                    break;
                case IFlashLabwareFilesSynchronization:
                    await suiteSyncService.RunUpdateLabwareFilesAsync();
                    break;
                case IFlashPlateLock plateLock:
                    await suiteSyncService.RunFlashPlateLockAsync(plateLock);
                    break;
                case IFlashPlateToUpload plateToUpload:
                    await suiteSyncService.RunFlashPlateToUploadAsync(plateToUpload);
                    break;
                case IFlashScheduledSupportPckgToUpload scheduledSupportPckgToUpload:
                    await suiteSyncService.RunFlashScheduledSupportPckgToUploadAsync(scheduledSupportPckgToUpload);
                    break;
                // Thrown inside the try so that the local handler below marks the task as an error
                // without invoking OnCancelTask.
                case NotSupportedFlashTaskParam notSupportedFlashTaskParam:
                    throw new NotSupportedTaskException(notSupportedFlashTaskParam.SynchronizationActivity, notSupportedFlashTaskParam.GetId());
            }

            // Reached only when the dispatch returned normally.
            await syncTaskRepository.ChangeStateAsync(task.GetId(), SynchronizationStatusEnum.Suite_InProgress);
        }
        catch (NotSupportedTaskException notSupportedTaskType)
        {
            _logger.LogError(ComposeOnCancelTaskMessage(false, "Unknown type of task", task), notSupportedTaskType);
            await syncTaskRepository.ChangeStateAsync(task.GetId(), SynchronizationStatusEnum.Suite_ErrorUnknownTaskType);
        }
        catch (SuiteHttpRequestException exception)
        {
            // A missing registration badge only sets the error state; it is neither logged nor
            // passed to OnCancelTask.
            switch (exception.ErrorBody.Code)
            {
                case SuiteErrorCode.RegistrationMissingBadge:
                    await syncTaskRepository.ChangeStateAsync(task.GetId(), SynchronizationStatusEnum.Suite_ErrorUnknownTaskType);
                    return;
            }

            _logger.LogError(ComposeOnCancelTaskMessage(true, $"StatusCode: {exception.StatusCode}", task), exception);
            ((IFlashTaskAction)task).OnCancelTask?.Invoke();
            await syncTaskRepository.ChangeStateAsync(task.GetId(), SynchronizationStatusEnum.Suite_ErrorUnknownTaskType);
        }
        catch (HttpRequestException requestException)
        {
            // A null status means no HTTP response was received, so the task is retried rather
            // than cancelled.
            if (requestException.StatusCode == null)
            {
                _logger.LogException(ComposeOnRetryTaskMessage(true, "Message: " + requestException.Message, task), requestException);
                ((IFlashTaskAction)task).OnRetryTask?.Invoke();
                return;
            }

            HttpStatusCode? statusCode = requestException.StatusCode;
            switch (statusCode)
            {
                // These codes (305, 401, 403, 407, 408, 500, 502, 503, 504) are retried: the
                // callback runs and the state is left unchanged.
                case HttpStatusCode.UseProxy:
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                case HttpStatusCode.ProxyAuthenticationRequired:
                case HttpStatusCode.RequestTimeout:
                case HttpStatusCode.InternalServerError:
                case HttpStatusCode.BadGateway:
                case HttpStatusCode.ServiceUnavailable:
                case HttpStatusCode.GatewayTimeout:
                    _logger.LogError(ComposeOnRetryTaskMessage(true, $"StatusCode: {requestException.StatusCode}", task), requestException);
                    ((IFlashTaskAction)task).OnRetryTask?.Invoke();
                    break;
                // 400, 404, 412 and 501 cancel the task, and the status code appears in the log
                // text.
                case HttpStatusCode.BadRequest:
                case HttpStatusCode.NotFound:
                case HttpStatusCode.PreconditionFailed:
                case HttpStatusCode.NotImplemented:
                    _logger.LogError(ComposeOnCancelTaskMessage(true, $"StatusCode: {requestException.StatusCode}", task), requestException);
                    ((IFlashTaskAction)task).OnCancelTask?.Invoke();
                    await syncTaskRepository.ChangeStateAsync(task.GetId(), SynchronizationStatusEnum.Suite_ErrorUnknownTaskType);
                    break;
                // These listed codes behave exactly like default: the task is cancelled with a
                // generic "Unhandled exception" message.
                case HttpStatusCode.PaymentRequired:
                case HttpStatusCode.MethodNotAllowed:
                case HttpStatusCode.NotAcceptable:
                case HttpStatusCode.Conflict:
                case HttpStatusCode.Gone:
                case HttpStatusCode.LengthRequired:
                default:
                    _logger.LogError(ComposeOnCancelTaskMessage(true, "Unhandled exception", task), requestException);
                    ((IFlashTaskAction)task).OnCancelTask?.Invoke();
                    await syncTaskRepository.ChangeStateAsync(task.GetId(), SynchronizationStatusEnum.Suite_ErrorUnknownTaskType);
                    break;
            }
        }
        catch (TaskCanceledException e)
        {
            // A timeout or cancellation during the send is retried; only the message text is
            // logged, not the exception object.
            _logger.LogError(ComposeOnRetryTaskMessage(true, "Cause: " + e.Message, task));
            ((IFlashTaskAction)task).OnRetryTask?.Invoke();
        }
        catch (FileNotFoundException ex)
        {
            // The missing file's name goes into the log before the task is cancelled.
            _logger.LogError(ComposeOnCancelTaskMessage(false, "FileNotFoundException " + ex.FileName, task), ex);
            ((IFlashTaskAction)task).OnCancelTask?.Invoke();
            await syncTaskRepository.ChangeStateAsync(task.GetId(), SynchronizationStatusEnum.Suite_ErrorUnknownTaskType);
        }
        catch (Exception e)
        {
            // Catch-all for anything not matched above: the task is cancelled and set to the error
            // state.
            _logger.LogError(ComposeOnCancelTaskMessage(false, "During processing synchronization task Unhandled exception occurs: " + e.Message, task), e);
            ((IFlashTaskAction)task).OnCancelTask?.Invoke();
            await syncTaskRepository.ChangeStateAsync(task.GetId(), SynchronizationStatusEnum.Suite_ErrorUnknownTaskType);
        }
    }
}
