/*
 * Tests the entity layer against a private SQLite file per test, wired by
 * ConfigureFlashEntitiesServices. InitializeAsync points the cached SQLite connection string at a
 * fresh temporary directory and registers the services the entities need. It also stands in
 * DispatchProxy objects for the Suite-facing interfaces, then migrates. DisposeAsync releases the
 * provider and the pooled connections before deleting the directory. Most tests write in one scope
 * and read back in another. DatabaseStartTests instead runs against the shared host and checks
 * what image capture messages queue.
 */
using System.Reflection;
using Flash.Connectors.SuiteConnector.Abstractions.Api.AuditTrail;
using Flash.DataModel.Database.Enums;
using Flash.DataModel.EventArguments;
using Flash.DataModel.RunSteps;
using Flash.DataModel.Suite;
using Flash.Feature.LowLevel.SuiteSynchronization.Abstractions;
using Flash.Feature.LowLevel.SuiteSynchronization.Core.Worker;
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;
using Flash.Features.Business.ResourcesAvailability.Abstractions;
using Flash.Features.Business.ResourcesAvailability.Core;
using Flash.Features.LowLevel.Logging.Registrations;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Infrastructure.Messaging.Abstractions.Messages;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Storages.Cache.Core;
using Flash.Storages.Entities;
using Flash.Storages.Entities.Bridges;
using Flash.Storages.Entities.Configuration;
using Flash.Storages.Entities.Models;
using Flash.Storages.Entities.Repositories.Interfaces;
using Flash.Storages.Entities.Services.Interfaces;
using Flash.Utils.Serialization.Json;
using Flash.Utils.Time;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Talbetra.Flash.Common.Logger;

namespace Flash.Tests;

/// <summary>
/// The database of 009 as ConfigureFlashEntitiesServices wires it, each test on its own SQLite file,
/// migrated from nothing as the start does.
/// </summary>
public sealed class DatabaseTests : IAsyncLifetime
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named directory for each test instance.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("flash-db-").FullName;
    private ServiceProvider _services;

    public async Task InitializeAsync()
    {
        var cacheService = new CacheService(Path.Combine(AppContext.BaseDirectory, CacheService.CONFIG_DIRECTORY));
        // Set on the settings object the cache returns, before the provider that reads it is
        // built.
        cacheService.GetApplicationSettingsConfigJson().SQLiteSettings.ConnectionString =
            $"Data Source={Path.Combine(_directory, "Flash.db")}";

        var services = new ServiceCollection();
        services.AddSingleton<ICacheService>(cacheService);
        services.AddSingleton<IInstrumentDiskSpaceService, InstrumentDiskSpaceService>();
        services.AddCswLogging();
        services.AddSingleton<IJsonConverter, JsonNetSerializer>();
        services.ConfigureFlashEntitiesServices();
        // DispatchProxy.Create returns an object implementing the interface, whose every call goes
        // to SuiteSide.Invoke.
        services.AddSingleton(DispatchProxy.Create<IAuditTrailConnectionVerifier, SuiteSide>());
        services.AddSingleton(DispatchProxy.Create<ISuiteSynchronizationService, SuiteSide>());
        _services = services.BuildServiceProvider();

        // Each test starts from a freshly migrated and configured database.
        await MigrateAsync();
    }

    public async Task DisposeAsync()
    {
        await _services.DisposeAsync();
        // Pooled SQLite connections keep the database file open; clearing them lets the recursive
        // delete remove it.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task MigrateCreatesEveryTableFromNothingAndASecondMigrateChangesNothing()
    {
        using (IServiceScope scope = _services.CreateScope())
        {
            FlashDbContext context = scope.ServiceProvider.GetRequiredService<FlashDbContext>();
            // SqlQueryRaw of a scalar type maps the column named Value, hence the alias.
            List<string> tables = await context.Database
                .SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'")
                .ToListAsync();

            // Every entity type's table must exist, every migration must be applied, and the model
            // must match the last migration.
            Assert.All(context.Model.GetEntityTypes(), entity => Assert.Contains(entity.GetTableName(), tables));
            Assert.Equal(context.Database.GetMigrations(), await context.Database.GetAppliedMigrationsAsync());
            Assert.False(context.Database.HasPendingModelChanges());
        }

        // A second migrate over the migrated file must find nothing left to apply.
        await MigrateAsync();

        using (IServiceScope scope = _services.CreateScope())
        {
            FlashDbContext context = scope.ServiceProvider.GetRequiredService<FlashDbContext>();
            Assert.Empty(await context.Database.GetPendingMigrationsAsync());
            Assert.Equal(context.Database.GetMigrations().Count(), (await context.Database.GetAppliedMigrationsAsync()).Count());
        }
    }

    [Fact]
    public async Task SavePlateExperimentWritesThePlateWithItsTasksInOneTransaction()
    {
        int plateId;
        using (IServiceScope scope = _services.CreateScope())
        {
            var service = scope.ServiceProvider.GetRequiredService<IFlashPlateManagementService>();
            // Steps 0 and 1 give a prime and roll step and a thermocycling step.
            plateId = await service.SavePlateExperimentAsync(Plate("uuid-1", 0, 1), "SN-1", "operator");

            // a second step 1 breaks the plate task key: nothing of that plate is kept
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                service.SavePlateExperimentAsync(Plate("uuid-2", 1, 1), "SN-1", "operator"));
        }

        using (IServiceScope scope = _services.CreateScope())
        {
            FlashDbContext context = scope.ServiceProvider.GetRequiredService<FlashDbContext>();
            var tasks = await context.FlashPlateTasks.Where(x => x.FlashPlateId == plateId).OrderBy(x => x.RunStepId).ToListAsync();

            // The save adds a task with run step id -1 ahead of the two run steps; only that task
            // is completed, and its profile detail holds the plate's uuid.
            Assert.Equal(new[] { -1, 0, 1 }, tasks.Select(x => x.RunStepId));
            Assert.Equal(PlateTaskStatusEnum.COMPLETED, tasks[0].PlateTaskStatus);
            Assert.Contains("uuid-1", tasks[0].ProfileDetail);
            Assert.All(tasks.Skip(1), x => Assert.Equal(PlateTaskStatusEnum.NEW, x.PlateTaskStatus));
            Assert.Equal(TaskProfileTypeEnum.Thermocycling, tasks[2].TaskProfileType);
            Assert.Equal(2, await context.FlashPlateTaskHistories.CountAsync(x => x.FlashPlateId == plateId));
            // The failed save left no plate row, so the plate and its tasks are written together
            // or not at all.
            Assert.False(await context.FlashPlates.AnyAsync(x => x.PlateUuid == "uuid-2"));
        }
    }

    [Fact]
    public async Task AQueuedPlateNotificationIsReadBackThroughTheConverterUntilItIsSent()
    {
        using IServiceScope scope = _services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IFlashPlateManagementService>();
        var flashTasks = scope.ServiceProvider.GetRequiredService<IFlashTaskRepository>();

        // Positional arguments: among them, 120 becomes the notification's estimated remaining run
        // duration, and Queued is the status that lets GetAllQueuedTasksWithoutAuditTrail find it.
        int taskId = await service.CreatePlateObjectsChainAsync(
            SynchronizationActivityEnum.PlateNotifications, string.Empty, "uuid-3", "BC-3", -1, string.Empty,
            NotificationStatus.Added.ToString(), 0, 120, -1, "operator", SynchronizationStatusEnum.Queued, false,
            StateChangeEnum.NoAction);

        // The queued task comes back as an IFlashNotification whose id is the one
        // CreatePlateObjectsChainAsync returned.
        var notification = Assert.IsAssignableFrom<IFlashNotification>(Assert.Single(flashTasks.GetAllQueuedTasksWithoutAuditTrail()));
        Assert.Equal(taskId, notification.GetId());
        Assert.Equal("uuid-3", notification.Uuid);
        Assert.Equal(nameof(NotificationStatus.Added), notification.Notification);
        Assert.Equal(120, notification.EstimatedRemainingRunDuration);

        // Once the task leaves Queued, it is no longer returned.
        await scope.ServiceProvider.GetRequiredService<ISynchronizationTaskRepository>()
            .ChangeStateAsync(taskId, SynchronizationStatusEnum.Suite_InProgress);
        Assert.Empty(flashTasks.GetAllQueuedTasksWithoutAuditTrail());
    }

    [Fact]
    public async Task APlateSavedAfterItsLoadIsFoundInTheRowItsLoadNotificationStarted()
    {
        using IServiceScope scope = _services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IFlashPlateManagementService>();

        // the load as RepositoryBridge.NotifyPlateAdded queues it
        await service.CreatePlateObjectsChainAsync(
            SynchronizationActivityEnum.PlateNotifications, string.Empty, "uuid-5", "BC-uuid-5", -1, string.Empty,
            NotificationStatus.Added.ToString(), 0, -1, -1, "operator", SynchronizationStatusEnum.Queued, false,
            StateChangeEnum.NoAction);
        // The save for the same uuid must reuse the plate row the queued load created; a second
        // row would make Single fail.
        int plateId = await service.SavePlateExperimentAsync(Plate("uuid-5", 0, 1), "SN-1", "operator");

        FlashDbContext context = scope.ServiceProvider.GetRequiredService<FlashDbContext>();
        Assert.Equal(plateId, Assert.Single(await context.FlashPlates.Where(x => x.PlateUuid == "uuid-5").ToListAsync()).Id);
    }

    [Fact]
    public async Task AfterARestartAnUnfinishedPlateIsCancelledRemovedAndUnlockedOnce()
    {
        using IServiceScope scope = _services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IFlashPlateManagementService>();
        int plateId = await service.SavePlateExperimentAsync(Plate("uuid-4", 0, 1), "SN-1", "operator");

        // Treats the saved plate as unfinished after a restart and queues its clean-up tasks.
        List<int> created = (await service.CreatePlateExperimentCleanUpSynchronizationTasksAsync()).ToList();

        // the plate's CANCELED and REMOVED notifications and its unlock
        Assert.Equal(3, created.Count);
        var queued = await scope.ServiceProvider.GetRequiredService<ISynchronizationTaskRepository>()
            .GetSynchronizationTasksByIdAsync(created);
        // In creation order: two notifications, then the unlock, which has no notification and so
        // yields null.
        Assert.Equal(
            new[] { nameof(NotificationStatus.CANCELED), nameof(NotificationStatus.REMOVED), null },
            queued.Select(x => x.Notification?.Status));
        Assert.Equal(SynchronizationActivityEnum.UnlockPlate, queued[2].SynchronizationActivity);
        FlashDbContext context = scope.ServiceProvider.GetRequiredService<FlashDbContext>();
        // Only the run step tasks, ids 0 and up, are checked; the -1 task is left out of this
        // check.
        Assert.All(
            await context.FlashPlateTasks.Where(x => x.FlashPlateId == plateId && x.RunStepId >= 0).ToListAsync(),
            x => Assert.Equal(PlateTaskStatusEnum.CANCELED, x.PlateTaskStatus));

        // A second call finds nothing left to clean up and creates no tasks.
        Assert.Empty(await service.CreatePlateExperimentCleanUpSynchronizationTasksAsync());
    }

    [Fact]
    public async Task FailedLoginsAreCountedAndTheLockTimeKeptUntilReset()
    {
        var lockUntil = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero);
        using (IServiceScope scope = _services.CreateScope())
        {
            var attempts = scope.ServiceProvider.GetRequiredService<IFlashUserLoginAttemptsRepository>();
            attempts.Increment("operator");
            attempts.Increment("operator");
            // Each increment adds one, so the third returns 3.
            Assert.Equal(3, attempts.Increment("operator").Attempts);
            attempts.SetLockUntil("operator", lockUntil);
        }

        using (IServiceScope scope = _services.CreateScope())
        {
            var attempts = scope.ServiceProvider.GetRequiredService<IFlashUserLoginAttemptsRepository>();
            // The lock time set in the first scope is read back unchanged in a new scope.
            Assert.Equal(lockUntil, attempts.GetOrCreate("operator").LockUntil);

            // Reset sets the attempts to 0 and clears the lock time.
            attempts.Reset("operator");
            Assert.Equal(0, attempts.GetOrCreate("operator").Attempts);
            Assert.Null(attempts.GetOrCreate("operator").LockUntil);
        }
    }

    [Fact]
    public async Task AnAuditTrailTaskWaitingToBeRetriedStaysQueuedWhenTheSynchronizationStops()
    {
        int taskId;
        using (IServiceScope scope = _services.CreateScope())
        {
            var task = await scope.ServiceProvider.GetRequiredService<ISynchronizationTaskRepository>().CreateAsync(new SynchronizationTask
            {
                SynchronizationActivity = SynchronizationActivityEnum.CreateAuditTrail, SynchronizationAudit = SynchronizationAuditEnum.Drawer,
                SynchronizationStatus = SynchronizationStatusEnum.Queued, Counter = 2, RunStepId = -1, Parameter4 = "{}", CreatedBy = "operator"
            });
            taskId = task.Id;
        }

        // the second retry waits RetryDelayAfterFirstFailedSeconds (10 s as shipped); the service stops meanwhile
        var synchronizer = new AuditTrailSynchronizer(_services, _services.GetRequiredService<ICSWLogger>(), _services.GetRequiredService<ICacheService>(),
            DispatchProxy.Create<ISoftwareSuiteConfiguration, SuiteSide>(), new Delayer());
        // Cancels after one second, well before the retry delay ends, so RunAsync returns while
        // the task is still waiting.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        await synchronizer.RunAsync(stop.Token);

        using (IServiceScope scope = _services.CreateScope())
        {
            var task = await scope.ServiceProvider.GetRequiredService<FlashDbContext>().SynchronizationTasks.FindAsync(taskId);
            // Stopping mid-wait must not change the task's status.
            Assert.Equal(SynchronizationStatusEnum.Queued, task.SynchronizationStatus);
        }
    }

    // the Suite's side of the synchronization: its audit trail answers, the instrument is not simulating Suite
    public class SuiteSide : DispatchProxy
    {
        /// <summary>
        /// Task&lt;bool&gt; methods complete with true, bool methods return false, and a call with
        /// any other return type throws NotSupportedException naming the method.
        /// </summary>
        protected override object Invoke(MethodInfo method, object[] args) =>
            method.ReturnType == typeof(Task<bool>) ? Task.FromResult(true) : method.ReturnType == typeof(bool) ? false : throw new NotSupportedException(method.Name);
    }

    private async Task MigrateAsync()
    {
        using IServiceScope scope = _services.CreateScope();
        // Migration runs before configuration, both in the same scope.
        await scope.ServiceProvider.GetRequiredService<IDatabaseMigrator>().MigrateAsync();
        await scope.ServiceProvider.GetRequiredService<IDatabaseConfigurator>().ConfigureAsync();
    }

    /// <summary>
    /// Index 0 becomes a prime and roll step and any other index a thermocycling step. The barcode
    /// is BC- followed by the uuid, so Plate("uuid-1", 0, 1) gives barcode BC-uuid-1 and two steps.
    /// </summary>
    internal static FlashPlateInfo Plate(string uuid, params int[] stepIndexes)
    {
        return new FlashPlateInfo
        {
            Uuid = uuid,
            Barcode = "BC-" + uuid,
            DpcrRunSteps = stepIndexes
                .Select(index => index == 0 ? (RunStepBase)new PrimeAndRollRunStep { Index = index } : new ThermocycleRunStep { Index = index })
                .ToList()
        };
    }
}

/// <summary>
/// Uses the shared FlashHost and its database instead of a private file.
/// </summary>
[Collection(FlashHostCollection.Name)]
public class DatabaseStartTests
{
    private readonly FlashHost _host;

    public DatabaseStartTests(FlashHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task CapturedImagesQueueOneTransferStartedNotificationPerStepAndOneUploadEach()
    {
        FlashPlateInfo plate = DatabaseTests.Plate("uuid-image", 0, 1);
        // Saved through the repository bridge, which returns the plate id that the queued tasks
        // are filtered by.
        int plateId = await _host.App.Services.GetRequiredService<IRepositoryBridge>().SavePlateAsync(plate);

        var messageBus = _host.App.Services.GetRequiredService<IMessageBus>();
        // Two images of the same plate that differ only in path and well, 4 and 5.
        foreach (int well in new[] { 4, 5 })
        {
            await messageBus.PublishAsync(new ImageCapturedMessage<ImageCapturedData>(
                new ImageCapturedData($"/images/{well}.png", plate.Barcode, plate.Uuid, 1, well)));
        }

        using IServiceScope scope = _host.App.Services.CreateScope();
        FlashDbContext context = scope.ServiceProvider.GetRequiredService<FlashDbContext>();
        var tasks = await context.SynchronizationTasks.Include(x => x.Notification)
            .Where(x => x.FlashPlateId == plateId).OrderBy(x => x.Id).ToListAsync();
        // Exactly one of the plate's tasks has a notification, and it is the transfer start.
        Assert.Equal(nameof(NotificationStatus.ImagesTransferStarted), Assert.Single(tasks, x => x.Notification != null).Notification.Status);
        // The upload tasks, in id order, carry the well numbers as text in Parameter4.
        Assert.Equal(new[] { "4", "5" }, tasks.Where(x => x.SynchronizationActivity == SynchronizationActivityEnum.UploadMicroscopyImage).Select(x => x.Parameter4));
    }
}
