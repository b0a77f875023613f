namespace Flash.Storages.Entities.Services
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading.Tasks;
    using Flash.Common.ServiceResponse;
    using Flash.Configuration;
    using Flash.DataModel.Configuration;
    using Flash.DataModel.Database.Enums;
    using Flash.DataModel.ProfileDetails.Common;
    using Flash.DataModel.RunSteps;
    using Flash.DataModel.Suite;
    using Flash.DataModel.Tasks;
    using Flash.Storages.Entities.Models;
    using Flash.Storages.Entities.Repositories.Interfaces;
    using Flash.Storages.Entities.Services.Interfaces;
    using Flash.Utils.Serialization.Json;
    using Talbetra.Flash.Common.Logger;
    using Microsoft.EntityFrameworkCore.Storage;
    using FlashPlate = Flash.Storages.Entities.Models.FlashPlate;
    using StateChange = Flash.DataModel.Database.Enums.StateChangeEnum;
    using TaskStatus = Flash.DataModel.Database.Enums.PlateTaskStatusEnum;

    /// <summary>
    /// FlashPlateManagementService class.
    /// </summary>
    public class FlashPlateManagementService : IFlashPlateManagementService
    {
        /// <summary>
        /// logger.
        /// </summary>
        private readonly ICSWLogger _logger;

        /// <summary>
        /// dbContext.
        /// </summary>
        private readonly FlashDbContext _dbContext;

        /// <summary>
        /// flashPlateRepository.
        /// </summary>
        private readonly IFlashPlateRepository _flashPlateRepository;

        /// <summary>
        /// notificationRepository.
        /// </summary>
        private readonly INotificationRepository _notificationRepository;

        /// <summary>
        /// FlashPlateTaskRepository.
        /// </summary>
        private readonly IFlashPlateTaskRepository _flashPlateTaskRepository;

        /// <summary>
        /// syncTaskRepository.
        /// </summary>
        private readonly ISynchronizationTaskRepository _synchronizationTaskRepository;

        /// <summary>
        /// flashPlateTaskHistoryRepository.
        /// </summary>
        private readonly IFlashPlateTaskHistoryRepository _flashPlateTaskHistoryRepository;

        /// <summary>
        /// Initializes a new instance of the <see cref="FlashPlateManagementService"/> class.
        /// FlashPlateManagementService implementor.
        /// </summary>
        /// <param name="logger">Logger.</param>
        /// <param name="dbContext">DbContext.</param>
        /// <param name="flashPlateRepository">FlashPlate repository.</param>
        /// <param name="notificationRepository">Notification repository.</param>
        /// <param name="flashPlateTaskRepository">FlashPlateTask repository.</param>
        /// <param name="synchronizationTaskRepository">Synchronization repository.</param>
        /// <param name="flashPlateTaskHistoryRepository">FlashPlateTaskHistory repository.</param>
        public FlashPlateManagementService(
            ICSWLogger logger,
            FlashDbContext dbContext,
            IFlashPlateRepository flashPlateRepository,
            INotificationRepository notificationRepository,
            IFlashPlateTaskRepository flashPlateTaskRepository,
            ISynchronizationTaskRepository synchronizationTaskRepository,
            IFlashPlateTaskHistoryRepository flashPlateTaskHistoryRepository)
        {
            _logger = logger;
            _dbContext = dbContext;
            _flashPlateRepository = flashPlateRepository;
            _flashPlateTaskRepository = flashPlateTaskRepository;
            _flashPlateTaskHistoryRepository = flashPlateTaskHistoryRepository;
            _notificationRepository = notificationRepository;
            _synchronizationTaskRepository = synchronizationTaskRepository;
        }

        /// <summary>
        /// Creates the synchronization task to clean up unvalidated data.
        /// </summary>
        /// <returns>A list of the synchronization task created.</returns>
        public async Task<IEnumerable<int>> CreatePlateExperimentCleanUpSynchronizationTasksAsync()
        {
            string userId = string.Empty;
            string path = string.Empty;
            string assayType = string.Empty;

            // One transaction covers every plate. Returning before the commit, including the empty
            // case below, disposes it uncommitted, so nothing from this call is kept.
            await using IDbContextTransaction transaction = await _dbContext.Database.BeginTransactionAsync();

            // Ids of plates whose experiment is unfinished. Each one gets at least a REMOVED
            // notification and an unlock task.
            IReadOnlyList<int> unsettledPlate = await _synchronizationTaskRepository
                .GetUnfinishedPlateExperimentAsync();

            if (unsettledPlate.Count == 0)
            {
                return new List<int>();
            }

            // Run step -1 is the plate-level task that SavePlateExperimentAsync stores with the
            // serialized plate info. Here it marks plate-wide notifications and the unlock task.
            const int plateStepId = -1;
            // A stalled task that was running is failed with USER_UNLOCK_RUN_FAIL. Every other
            // stalled task is canceled as MACHINE.
            var fail = new TaskStatusStateChangePair(TaskStatus.FAIL, StateChange.USER_UNLOCK_RUN_FAIL);
            var cancel = new TaskStatusStateChangePair(TaskStatus.CANCELED, StateChange.MACHINE);
            List<int> result = new List<int>();

            foreach (int flashPlateId in unsettledPlate)
            {
                List<FlashPlateTask> stalledTasksOnPlate =
                    await _flashPlateTaskRepository.GetNextTasksList(flashPlateId);

                if (stalledTasksOnPlate.Count > 0)
                {
                    // Latches once the first running task is seen, so the order from
                    // GetNextTasksList matters. Example: with steps 1 NEW, 2 RUNNING and 3 NEW,
                    // step 1 is only canceled, step 2 is failed and notified, and step 3 is
                    // canceled and also notified.
                    bool isThereStalledRunningTask = false;
                    foreach (FlashPlateTask stalledTask in stalledTasksOnPlate)
                    {
                        if (stalledTask.RunStepId == plateStepId)
                        {
                            // Plate task has nothing to do with instrument execution, i.e., nothing to report back to Suite.
                            continue;
                        }

                        bool isTaskRunning = stalledTask.PlateTaskStatus == TaskStatus.RUNNING;

                        if (!isThereStalledRunningTask)
                        {
                            isThereStalledRunningTask = isTaskRunning;
                        }

                        // The pair follows this task's own status, not the latch.
                        TaskStatusStateChangePair pair = isTaskRunning ? fail : cancel;
                        await UpdateFlashPlateTask(
                            transaction, string.Empty, flashPlateId, stalledTask.RunStepId, pair.TaskStatus);
                        await CreateFlashPlateTaskHistory(
                            transaction,
                            string.Empty,
                            flashPlateId,
                            stalledTask.RunStepId,
                            pair.TaskStatus,
                            pair.ChangeReason,
                            userId);

                        if (!isThereStalledRunningTask)
                        {
                            // All the tasks before the running one must be canceled without notifying Suite.
                            continue;
                        }

                        // Report back to Suite regarding the stalled running step.
                        string notifStatus =
                            GetTaskFailureNotificationStatus(stalledTask, out ServiceResponseCode responseStatus);
                        // Estimated durations are 0 for step notifications.
                        int runStepSyncTaskId = await CreateSynchronizationNotificationTask(
                            transaction,
                            SynchronizationActivityEnum.NOTIFICATION,
                            path,
                            flashPlateId,
                            stalledTask.RunStepId,
                            assayType,
                            notifStatus,
                            (int)responseStatus,
                            0,
                            0,
                            userId);

                        result.Add(runStepSyncTaskId);
                    }

                    // Report back to Suite plate run was canceled by user.
                    int runFailedSyncTaskId = await CreateSynchronizationNotificationTask(
                        transaction,
                        SynchronizationActivityEnum.NOTIFICATION,
                        path,
                        flashPlateId,
                        plateStepId,
                        assayType,
                        NotificationStatus.CANCELED.ToString(),
                        (int)NotificationStatus.CANCELED,
                        0,
                        0,
                        userId);
                    result.Add(runFailedSyncTaskId);
                }

                // Create a task to report back that the plate was removed.
                int removeFromInstrumentSyncTaskId = await CreateSynchronizationNotificationTask(
                    transaction,
                    SynchronizationActivityEnum.NOTIFICATION,
                    path,
                    flashPlateId,
                    plateStepId,
                    assayType,
                    NotificationStatus.REMOVED.ToString(),
                    0,
                    -1,
                    -1,
                    userId);
                result.Add(removeFromInstrumentSyncTaskId);

                _logger.LogDebug(
                    $"Create SynchronizationTask for unlock plate with id:{flashPlateId}, step:{plateStepId} ");

                // unlock plate
                SynchronizationTask unlockPlateSyncTask = await _synchronizationTaskRepository.CreateAsync(
                    new SynchronizationTask
                    {
                        SynchronizationActivity = SynchronizationActivityEnum.UNLOCK_PLATE_EXPERIMENT,
                        Path = path,
                        FlashPlateId = flashPlateId,
                        RunStepId = plateStepId,
                        Parameter4 = assayType,
                        SynchronizationStatus = SynchronizationStatusEnum.CREATED,
                    });

                // Per plate, the ids come in this order: step notifications, CANCELED, REMOVED,
                // unlock. A plate with one running task yields four ids; a plate with no stalled
                // tasks yields two.
                result.Add(unlockPlateSyncTask.Id);
            }

            // Commits only after all plates are processed. A failure on any plate throws and
            // discards the work for every plate.
            await transaction.CommitAsync();

            return result;
        }

        /// <summary>
        /// Creates plate object chain.
        /// </summary>
        /// <param name="task">Task activity.</param>
        /// <param name="path">Path query or command.</param>
        /// <param name="plateUuid">Plate unique identifier from suite.</param>
        /// <param name="plateBarcode">Plate barcode.</param>
        /// <param name="runStepId">Run step unique identifier.</param>
        /// <param name="parameter4">Assay Type.</param>
        /// <param name="status">Heater silo notificationStatus.</param>
        /// <param name="error">Error code.</param>
        /// <param name="estimatedRemainingRunDuration">Estimated remaining time in seconds to finish whole run.</param>
        /// <param name="estimatedRemainingStepDuration">Estimated remaining time in seconds to finish step.</param>
        /// <param name="userName">Particular user information associate to operation.</param>
        /// <param name="synchStatus">Synchronize status value.</param>
        /// <param name="isDebug">Is debug mode.</param>
        /// <param name="changeReason">State object changed reason.</param>
        /// <returns>Created Synchronization task id.</returns>
        public async Task<int> CreatePlateObjectsChainAsync(
            SynchronizationActivityEnum task,
            string path,
            string plateUuid,
            string plateBarcode,
            int runStepId,
            string parameter4,
            string status,
            int error,
            int estimatedRemainingRunDuration,
            int estimatedRemainingStepDuration,
            string userName,
            SynchronizationStatusEnum synchStatus = SynchronizationStatusEnum.CREATED,
            bool isDebug = false,
            StateChange changeReason = StateChange.MACHINE)
        {
            // The notification status derived here also decides below whether the plate row is
            // reused.
            TaskStatus plateTaskStatus = MapTaskHistoryTypeToPlateTaskStatusEnum(
                status,
                error,
                out NotificationStatus notificationStatus);

            // A canceled result always records USER_UNLOCK_RUN_RETRY, overriding the caller's
            // change reason.
            if (plateTaskStatus == TaskStatus.CANCELED)
            {
                changeReason = StateChange.USER_UNLOCK_RUN_RETRY;
            }

            await using IDbContextTransaction transaction = await _dbContext.Database.BeginTransactionAsync();

            // INITIALIZING always inserts a new plate row. Any other status reuses the newest
            // plate with this uuid and inserts only when none exists.
            int plateId = await CreateFlashPlate(transaction, plateUuid, plateBarcode, notificationStatus);

            // The sync task is inserted first because the notification needs its id. The sync task
            // is then updated with the notification id, linking the two both ways.
            int syncTaskId = await CreateSynchronizationTask(
                transaction,
                task,
                path,
                plateUuid,
                plateId,
                runStepId,
                parameter4,
                synchStatus);

            // The notification carries no user id here; userName goes only to the task history.
            int notificationId = await CreateNotificationTask(
                transaction,
                syncTaskId,
                status,
                error,
                estimatedRemainingRunDuration,
                estimatedRemainingStepDuration,
                null,
                plateUuid);

            await UpdateNotificationOnSynchronizationTask(transaction, syncTaskId, notificationId);

            // Debug calls and statuses that map to NEW record only the sync task and notification.
            // Otherwise a task for this plate and run step must already exist, or the update rolls
            // back and throws.
            if (!isDebug && plateTaskStatus != TaskStatus.NEW)
            {
                await UpdateFlashPlateTask(transaction, plateUuid, plateId, runStepId, plateTaskStatus);
                await CreateFlashPlateTaskHistory(
                    transaction,
                    plateUuid,
                    plateId,
                    runStepId,
                    plateTaskStatus,
                    changeReason,
                    userName);
            }

            // Any helper failure has already rolled back and thrown before this point.
            await transaction.CommitAsync();

            return syncTaskId;
        }

        /// <summary>
        /// Marks all run steps as cancelled.
        /// </summary>
        /// <param name="uuid">Plate unique identifier.</param>
        /// <param name="barcode">Plate barcode.</param>
        /// <param name="canceledRunStepsIndex">List of run steps to be cancelled.</param>
        /// <returns>Task.</returns>
        public async Task MarkRunStepsAsCancelled(
            string uuid, string barcode, IEnumerable<int> canceledRunStepsIndex)
        {
            await using IDbContextTransaction transaction = await _dbContext.Database.BeginTransactionAsync();

            // Needs a plate matching both uuid and barcode that has an INITIALIZING or REMOVED
            // sync notification. Otherwise this throws and the uncommitted transaction is
            // discarded.
            int flashPlateId = await _flashPlateRepository.GetLoadedFlashPlateId(uuid, barcode)
                               ?? throw new InvalidOperationException($"Plate {uuid} not found!");

            var cancel = new TaskStatusStateChangePair(TaskStatus.CANCELED, StateChange.MACHINE);

            // Each index must name an existing task of this plate, or the whole batch rolls back.
            // An empty list commits without changes, and history rows carry an empty user id.
            foreach (int runStepIdx in canceledRunStepsIndex)
            {
                await UpdateFlashPlateTask(transaction, string.Empty, flashPlateId, runStepIdx, cancel.TaskStatus);
                await CreateFlashPlateTaskHistory(
                    transaction,
                    string.Empty,
                    flashPlateId,
                    runStepIdx,
                    cancel.TaskStatus,
                    cancel.ChangeReason,
                    string.Empty);
            }

            await transaction.CommitAsync();
        }

        /// <inheritdoc />
        public async Task<int> SavePlateExperimentAsync(
            FlashPlateInfo plateInfo, string instrumentID, string userName)
        {
            if (plateInfo == null)
            {
                throw new ArgumentNullException(nameof(plateInfo));
            }

            if (plateInfo.DpcrRunSteps == null)
            {
                throw new ArgumentNullException(nameof(plateInfo.DpcrRunSteps));
            }

            // Rejected before any transaction opens, so a null or empty step list writes nothing.
            if (plateInfo.DpcrRunSteps.Count == 0)
            {
                throw new InvalidEnumArgumentException("Empty DPCR steps list.");
            }

            await using IDbContextTransaction transaction = await _dbContext.Database.BeginTransactionAsync();

            // Reuses a loaded plate with the same uuid and barcode. The instrument id is stored
            // only on a newly inserted plate.
            int flashPlateId = await CreateFlashPlate(
                transaction, plateInfo.Uuid, plateInfo.Barcode, instrumentID);

            var jsonSerializer = new JsonNetSerializer();
            string serializedPlateInfo = jsonSerializer.Serialize(plateInfo);

            // The plate-level task, run step -1, holds the whole serialized plate info and is
            // written as COMPLETED, without a history row.
            await CreateFlashPlateTask(
                transaction,
                plateInfo.Uuid,
                flashPlateId,
                -1,
                TaskStatus.COMPLETED,
                TaskProfileTypeEnum.NONE,
                serializedPlateInfo);

            foreach (RunStepBase suiteTask in plateInfo.DpcrRunSteps)
            {
                // Completed steps get no task or history row, so run step ids can have gaps.
                // Example: indexes 0, 1 and 2 with step 0 completed give tasks -1, 1 and 2.
                if (suiteTask.IsCompleted)
                {
                    continue;
                }

                // The step's Index becomes the run step id that later updates use to find this
                // task.
                int runStepId = suiteTask.Index;
                await CreateFlashPlateTask(
                    transaction,
                    plateInfo.Uuid,
                    flashPlateId,
                    runStepId,
                    TaskStatus.NEW,
                    suiteTask.GetTaskProfileType(),
                    jsonSerializer.Serialize(suiteTask));

                await CreateFlashPlateTaskHistory(
                    transaction,
                    plateInfo.Uuid,
                    flashPlateId,
                    runStepId,
                    TaskStatus.NEW,
                    StateChange.MACHINE,
                    userName);
            }

            await transaction.CommitAsync();

            return flashPlateId;
        }

        /// <summary>
        /// Creates a new flash plate.
        /// </summary>
        /// <param name="transaction">DbContext transaction that encompasses this call and the enclosing one.</param>
        /// <param name="plateUuid">Plate unique identifier.</param>
        /// <param name="plateBarcode">Plate barcode.</param>
        /// <param name="notificationStatus">Notification status: only INITIALIZING checked.</param>
        /// <returns>FlashPlateId, either obtained from DB or from creation.</returns>
        /// <exception cref="Exception">Something went wrong when creating the flash plate.</exception>
        private async Task<int> CreateFlashPlate(
            IDbContextTransaction transaction,
            string plateUuid,
            string plateBarcode,
            NotificationStatus notificationStatus)
        {
            // Zero stands for no plate. INITIALIZING skips the lookup, and a null lookup result
            // also becomes zero.
            int plateId = notificationStatus == NotificationStatus.INITIALIZING
                ? default
                : await _flashPlateRepository.GetFlashPlateId(plateUuid) ?? default;

            if (plateId != default)
            {
                return plateId;
            }

            var plate = new FlashPlate
            {
                PlateUuid = plateUuid,
                PlateBarcode = plateBarcode,
            };

            // An Id of zero after the insert is treated as failure.
            plateId = await _flashPlateRepository.CreateFlashPlate(plate);

            if (plateId != default)
            {
                return plateId;
            }

            // Rolling back the shared transaction discards every earlier write of the calling
            // operation before the exception.
            await transaction.RollbackAsync();
            throw new Exception($"Fail to find the plateId for {plateUuid}");
        }

        /// <summary>
        /// Creates a new flash plate.
        /// </summary>
        /// <param name="transaction">DbContext transaction that encompasses this call and the enclosing one.</param>
        /// <param name="plateUuid">Plate unique identifier.</param>
        /// <param name="plateBarcode">Plate barcode.</param>
        /// <param name="instrumentId">Instrument unique identifier.</param>
        /// <returns>FlashPlateId.</returns>
        /// <exception cref="Exception">Something went wrong when creating the flash plate.</exception>
        private async Task<int> CreateFlashPlate(
            IDbContextTransaction transaction,
            string plateUuid,
            string plateBarcode,
            string instrumentId)
        {
            // Unlike the status-based overload, reuse here needs a matching barcode and a
            // qualifying sync notification, not just the uuid.
            int? plateId = await _flashPlateRepository.GetLoadedFlashPlateId(plateUuid, plateBarcode);

            if (plateId.HasValue)
            {
                return plateId.Value;
            }

            var plate = new FlashPlate { PlateUuid = plateUuid, PlateBarcode = plateBarcode, InstrumentId = instrumentId };
            int newPlateId = await _flashPlateRepository.CreateFlashPlate(plate);

            if (newPlateId != default)
            {
                return newPlateId;
            }

            await transaction.RollbackAsync();
            throw new Exception($"Fail to insert plate {plateUuid}");
        }

        /// <summary>
        /// Creates a new flash plate task.
        /// </summary>
        /// <param name="transaction">DbContext transaction that encompasses this call and the enclosing one.</param>
        /// <param name="plateUuid">Plate unique identifier.</param>
        /// <param name="flashPlateId">Flash plate id.</param>
        /// <param name="runStepId">Run step id.</param>
        /// <param name="plateTaskStatus">Plate task status.</param>
        /// <param name="taskProfileType">Task profile type.</param>
        /// <param name="profileDetails">Task profile details in JSON.</param>
        /// <returns>Task.</returns>
        /// <exception cref="Exception">Something went wrong while creating the flash plate task.</exception>
        private async Task CreateFlashPlateTask(
            IDbContextTransaction transaction,
            string plateUuid,
            int flashPlateId,
            int runStepId,
            TaskStatus plateTaskStatus,
            TaskProfileTypeEnum taskProfileType,
            string profileDetails)
        {
            var flashPlateTask = new FlashPlateTask
            {
                FlashPlateId = flashPlateId,
                RunStepId = runStepId,
                PlateTaskStatus = plateTaskStatus,
                TaskProfileType = taskProfileType,
                ProfileDetail = profileDetails,
            };

            // Create returns the affected row count; anything but one rolls back.
            int affected = await _flashPlateTaskRepository.Create(flashPlateTask);

            if (affected != 1)
            {
                await transaction.RollbackAsync();
                // Run step -1 is the plate-level task carrying the serialized plate info, hence
                // the distinct message.
                string message = runStepId == -1
                    ? $"Fail to insert plate task {plateUuid}-serialized"
                    : $"Fail to insert plate task {plateUuid}-{runStepId}";
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Creates a new flash plate task.
        /// </summary>
        /// <param name="transaction">DbContext transaction that encompasses this call and the enclosing one.</param>
        /// <param name="plateUuid">Plate unique identifier.</param>
        /// <param name="flashPlateId">Flash plate id.</param>
        /// <param name="runStepId">Run step id.</param>
        /// <param name="plateTaskStatus">Plate task status.</param>
        /// <param name="changeReason">State object changed reason.</param>
        /// <param name="userId">Optional user id.</param>
        /// <returns>Task.</returns>
        /// <exception cref="Exception">Something went wrong while creating the flash plate task.</exception>
        private async Task CreateFlashPlateTaskHistory(
            IDbContextTransaction transaction,
            string plateUuid,
            int flashPlateId,
            int runStepId,
            TaskStatus plateTaskStatus,
            StateChange changeReason,
            string userId)
        {
            // ActionDate is stamped in UTC at insert.
            var flashPlateTaskHistory = new FlashPlateTaskHistory
            {
                FlashPlateId = flashPlateId,
                RunStepId = runStepId,
                UserId = userId,
                PlateTaskStatus = plateTaskStatus,
                StateChange = changeReason,
                ActionDate = DateTimeOffset.UtcNow,
            };
            int affected = await _flashPlateTaskHistoryRepository.Create(flashPlateTaskHistory);

            if (affected != 1)
            {
                await transaction.RollbackAsync();
                // The plate id appears in the message when no uuid is given, as in the cleanup and
                // cancel paths.
                string message = string.IsNullOrEmpty(plateUuid)
                    ? $"Fail to insert plate task history {flashPlateId}-{runStepId}"
                    : $"Fail to insert plate task history {plateUuid}-{runStepId}";
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Creates a notification task.
        /// </summary>
        /// <param name="transaction">DbContext transaction that encompasses this call and the enclosing one.</param>
        /// <param name="synchronizationTaskId">Synchronization task id.</param>
        /// <param name="status">Status from heater silo.</param>
        /// <param name="error">Error.</param>
        /// <param name="estimatedRemainingRunDuration">Estimated remaining time in seconds to finish whole run.</param>
        /// <param name="estimatedRemainingStepDuration">Estimated remaining time in seconds to finish step.</param>
        /// <param name="userId">User id (if present).</param>
        /// <param name="plateUuid">Plate unique identifier.</param>
        /// <returns>Notification id.</returns>
        private async Task<int> CreateNotificationTask(
            IDbContextTransaction transaction,
            int synchronizationTaskId,
            string status,
            int error,
            int estimatedRemainingRunDuration,
            int estimatedRemainingStepDuration,
            string userId,
            string plateUuid)
        {
            // plateUuid is used only in the failure message and is not stored.
            var notification = new Notification
            {
                SynchronizationTaskId = synchronizationTaskId,
                Status = status,
                Error = error,
                EstimatedRemainingRunDuration = estimatedRemainingRunDuration,
                EstimatedRemainingStepDuration = estimatedRemainingStepDuration,
                UserId = userId,
            };
            int notificationId = await _notificationRepository.Create(notification);
            _logger.LogInfo($"Created new notification {status}, notificationId: {notificationId}");

            // An id of zero means the insert failed. The log above has already run, then showing
            // id 0.
            if (notificationId != default)
            {
                return notificationId;
            }

            await transaction.RollbackAsync();
            throw new Exception($"Fail to insert notification {plateUuid}, " +
                                $"synchronizationTaskId: {synchronizationTaskId}, status: {status}");
        }

        /// <summary>
        /// Creates a notification task.
        /// </summary>
        /// <param name="transaction">DbContext transaction that encompasses this call and the enclosing one.</param>
        /// <param name="syncActivity">Synchronize activity type enum.</param>
        /// <param name="path">The DB path relative to the plate task (maybe a Suite command).</param>
        /// <param name="plateId">FlashPlateId that splits tasks among different plates.</param>
        /// <param name="stepId">Step unique identifier.</param>
        /// <param name="parameter4">Assay type.</param>
        /// <param name="status">Notification status.</param>
        /// <param name="error">Error code, if any, or 0.</param>
        /// <param name="estimatedRemainingRunDuration">Estimated remaining time in seconds to finish whole run.</param>
        /// <param name="estimatedRemainingStepDuration">Estimated remaining time in seconds to finish step.</param>
        /// <param name="userId">User id.</param>
        /// <param name="syncStatus">Synchronize status value.</param>
        /// <returns>Synchronization task id.</returns>
        private async Task<int> CreateSynchronizationNotificationTask(
            IDbContextTransaction transaction,
            SynchronizationActivityEnum syncActivity,
            string path,
            int plateId,
            int stepId,
            string parameter4,
            string status,
            int error,
            int estimatedRemainingRunDuration,
            int estimatedRemainingStepDuration,
            string userId,
            SynchronizationStatusEnum syncStatus = SynchronizationStatusEnum.CREATED)
        {
            // An empty uuid makes failure messages use the plate id.
            int syncTaskId = await CreateSynchronizationTask(
                transaction, syncActivity, path, string.Empty, plateId, stepId, parameter4, syncStatus);

            int notificationId = await CreateNotificationTask(
                transaction,
                syncTaskId,
                status,
                error,
                estimatedRemainingRunDuration,
                estimatedRemainingStepDuration,
                userId,
                string.Empty);

            // Same two-way link as in CreatePlateObjectsChainAsync: the sync task points to its
            // notification.
            await UpdateNotificationOnSynchronizationTask(transaction, syncTaskId, notificationId);

            return syncTaskId;
        }

        /// <summary>
        /// Creates a synchronization task.
        /// </summary>
        /// <param name="transaction">DbContext transaction that encompasses this call and the enclosing one.</param>
        /// <param name="syncActivity">Synchronize activity.</param>
        /// <param name="path">Path query or command.</param>
        /// <param name="plateUuid">Plate unique identifier.</param>
        /// <param name="plateId">Plate unique identifier.</param>
        /// <param name="stepId">Step unique identifier.</param>
        /// <param name="parameter4">Assay type.</param>
        /// <param name="syncStatus">Synchronize status.</param>
        /// <returns>Synchronization task id.</returns>
        private async Task<int> CreateSynchronizationTask(
            IDbContextTransaction transaction,
            SynchronizationActivityEnum syncActivity,
            string path,
            string plateUuid,
            int plateId,
            int stepId,
            string parameter4,
            SynchronizationStatusEnum syncStatus = SynchronizationStatusEnum.CREATED)
        {
            // plateUuid is not stored; it only picks the wording of the failure message.
            var syncTask = new SynchronizationTask
            {
                Path = path,
                FlashPlateId = plateId,
                RunStepId = stepId,
                Parameter4 = parameter4,
                SynchronizationActivity = syncActivity,
                SynchronizationStatus = syncStatus,
            };
            SynchronizationTask syncTaskRet = await _synchronizationTaskRepository.CreateAsync(syncTask);
            _logger.LogInfo($"[InserSyncTask] activity: {syncActivity}, plateId: {plateId}, " +
                            $"stepId: {stepId}, retTaskId: {syncTaskRet.Id}");

            // A zero Id means the insert failed, and the log above has already run.
            if (syncTaskRet.Id != default)
            {
                return syncTaskRet.Id;
            }

            await transaction.RollbackAsync();
            string message = string.IsNullOrEmpty(plateUuid)
                ? $"Fail to insert synchronization task {plateId}-{stepId}"
                : $"Fail to insert synchronization task {plateUuid}-{stepId}";
            throw new Exception(message);
        }

        /// <summary>
        /// Maps a stalled task's profile type to a notification status and response code. Null
        /// tasks and profile types other than FA, IMAGE and TCB give an empty status with
        /// FAILURE_GENERIC_SPECIFIC.
        /// </summary>
        private string GetTaskFailureNotificationStatus(
            FlashPlateTask task, out ServiceResponseCode responseCode)
        {
            responseCode = ServiceResponseCode.FAILURE_GENERIC_SPECIFIC;

            if (task == null)
            {
                return string.Empty;
            }

            // Only a running task gets the first code of each pair. A task that never ran gets the
            // generic failure code of its type.
            bool hasErrorInformation = task.PlateTaskStatus == TaskStatus.RUNNING;

            switch (task.TaskProfileType)
            {
                case TaskProfileTypeEnum.FA:
                    responseCode = hasErrorInformation
                        ? ServiceResponseCode.INSTRUMENT_EXECUTION_CYCLES_FAILED
                        : ServiceResponseCode.INSTRUMENT_EXECUTION_FAIL_GENERIC;
                    return NotificationStatus.FLUORESCENCE_ACQUISITION_FAILED.ToString();

                case TaskProfileTypeEnum.IMAGE:
                    responseCode = hasErrorInformation
                        ? ServiceResponseCode.INSTRUMENT_EXECUTION_SURFACE_MOTION_X_Y
                        : ServiceResponseCode.INSTRUMENT_EXECUTION_FAIL_IMAGE_X_Y_MOTION_FAILED;
                    return NotificationStatus.IMAGE_X_Y_MOTION_FAIL.ToString();

                case TaskProfileTypeEnum.TCB:
                    responseCode = hasErrorInformation
                        ? ServiceResponseCode.INSTRUMENT_EXECUTION_SURFACE_MOTION_Z
                        : ServiceResponseCode.INSTRUMENT_EXECUTION_FAIL_TCB_MOTION_FAIL;
                    return NotificationStatus.TCB_MOTION_FAIL.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Converts status string value to its corresponding enum.
        /// </summary>
        /// <param name="status">Status to convert.</param>
        /// <param name="error">Error code, if any, or 0.</param>
        /// <param name="notificationStatus">Notification status obtained from the status.</param>
        /// <returns>Converted enum value.</returns>
        private TaskStatus MapTaskHistoryTypeToPlateTaskStatusEnum(
            string status, int error, out NotificationStatus notificationStatus)
        {
            // GetTaskHistoryType also sets the notification status used by the caller.
            switch (FlashEnumMapping.GetTaskHistoryType(status, error, out notificationStatus))
            {
                case TaskHistoryType.RUNNING:
                    return TaskStatus.RUNNING;

                case TaskHistoryType.ERROR:
                    return TaskStatus.FAIL;

                case TaskHistoryType.CANCELING:
                    return TaskStatus.CANCELED;

                case TaskHistoryType.COMPLETED:
                    return TaskStatus.COMPLETED;

                // Any other history type maps to NEW, which CreatePlateObjectsChainAsync treats as
                // no task change.
                default:
                    return TaskStatus.NEW;
            }
        }

        /// <summary>
        /// Updates a flash plate task.
        /// </summary>
        /// <param name="transaction">DbContext transaction that encompasses this call and the enclosing one.</param>
        /// <param name="plateUuid">Plate unique identifier.</param>
        /// <param name="flashPlateId">Flash plate id.</param>
        /// <param name="runStepId">Run step id.</param>
        /// <param name="plateTaskStatus">Plate task status.</param>
        /// <returns>Task.</returns>
        /// <exception cref="Exception">Something went wrong while updating the flash plate task.</exception>
        private async Task UpdateFlashPlateTask(
            IDbContextTransaction transaction,
            string plateUuid,
            int flashPlateId,
            int runStepId,
            TaskStatus plateTaskStatus)
        {
            // A partial entity: only plate id, run step and status are set. Exactly one row must
            // change, so a missing task throws after the rollback.
            var flashPlateTask = new FlashPlateTask
            {
                FlashPlateId = flashPlateId,
                RunStepId = runStepId,
                PlateTaskStatus = plateTaskStatus,
            };
            int affected = await _flashPlateTaskRepository.Update(flashPlateTask);

            if (affected != 1)
            {
                await transaction.RollbackAsync();
                string message = string.IsNullOrEmpty(plateUuid)
                    ? $"Fail to update task for {flashPlateId}-{runStepId}"
                    : $"Fail to update task for {plateUuid}-{runStepId}";
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Updates a synchronization task with a notification.
        /// </summary>
        /// <param name="transaction">DbContext transaction that encompasses this call and the enclosing one.</param>
        /// <param name="synchronizationTaskId">Synchronization task id.</param>
        /// <param name="notificationId">Notification id.</param>
        /// <returns>Task.</returns>
        /// <exception cref="Exception">Something went wrong while updating the synchronization task.</exception>
        private async Task UpdateNotificationOnSynchronizationTask(
            IDbContextTransaction transaction,
            int synchronizationTaskId,
            int notificationId)
        {
            // Only Id and NotificationId are set, and exactly one row must change.
            int affected = await _synchronizationTaskRepository.UpdateNotificationOnSynchronizationTaskAsync(
                new SynchronizationTask
                {
                    Id = synchronizationTaskId,
                    NotificationId = notificationId,
                });

            if (affected == 1)
            {
                return;
            }

            await transaction.RollbackAsync();
            throw new Exception($"Fail to update synchronization task {synchronizationTaskId} with notification " +
                                $"{notificationId}");
        }

        /// <summary>
        /// Pair of values respectively associated to FlashPlateTask.PlateTaskStatus and FlashPlateHistory.StateChange.
        /// </summary>
        internal class TaskStatusStateChangePair
        {
            /// <summary>
            /// Immutable, so one instance is shared by every task in a loop.
            /// </summary>
            public TaskStatusStateChangePair(TaskStatus taskStatus, StateChange changeReason)
            {
                TaskStatus = taskStatus;
                ChangeReason = changeReason;
            }

            /// <summary>
            /// What to write in the FlashPlateTask.PlateTaskStatus.
            /// </summary>
            public TaskStatus TaskStatus { get; }

            /// <summary>
            /// What to write in the FlashPlateHistory.StateChange.
            /// </summary>
            public StateChange ChangeReason { get; }
        }
    }
}
