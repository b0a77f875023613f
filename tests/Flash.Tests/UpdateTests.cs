/*
 * Tests software update preparation from a removable disk, plus support packages, through the
 * host's own services. xUnit makes a new class instance per test, so each test gets a fresh
 * temporary folder set as the disk root in the cache. Dispose restores the original disk settings
 * and deletes that folder. Update tests write a package with WritePackage and call GetPackageInfo
 * so the service reads it. They then drive StartSoftwareUpdate and CancelSoftwareUpdate on a
 * directly built UpdateController, and check the relative "update" folder the copy writes to.
 * Other tests generate, upload or schedule support packages, the last one against its own SQLite
 * database.
 */
using System.IO.Compression;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.JournalLogs.Abstractions;
using Flash.Configuration;
using Flash.Configuration.Extensions;
using Flash.DataModel.Database.Interface;
using Flash.DataModel.Suite;
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using SuiteServer;
using Flash.DataModel.Database.Enums;
using Flash.Features.Business.ResourcesAvailability.Abstractions;
using Flash.Features.Business.ResourcesAvailability.Core;
using Flash.Features.Business.SoftwareUpdate.Abstractions;
using Flash.Features.Business.SoftwareUpdate.WebApi;
using Flash.Features.Business.SupportPackages.Abstractions;
using Flash.Features.LowLevel.AuditTrail.Abstractions;
using Flash.Features.LowLevel.Logging.Registrations;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Storages.Cache.Core;
using Flash.Storages.Entities.Configuration;
using Flash.Storages.Entities.Repositories.Interfaces;
using Flash.Storages.Entities.Services.Interfaces;
using Flash.Utils.Application;
using Flash.Utils.Serialization.Json;
using Microsoft.Extensions.DependencyInjection;
using Talbetra.Flash.Common.Logger;

namespace Flash.Tests;

/// <summary>
/// The software update from the removable disk (a temporary folder set as the disk) and the support packages,
/// through the program's own services.
/// </summary>
[Collection(FlashHostCollection.Name)]
public sealed class UpdateTests : IDisposable
{
    private readonly FlashHost _host;
    private readonly ICacheService _cache;
    private readonly RemovableDiskSettings _shippedDisk;
    /// <summary>
    /// The folder is created during field initialization, before the constructor points the cache's
    /// removable disk settings at it.
    /// </summary>
    private readonly string _disk = Directory.CreateTempSubdirectory("flash-usb-").FullName;

    public UpdateTests(FlashHost host)
    {
        _host = host;
        _cache = Services.GetRequiredService<ICacheService>();
        // The original settings are kept so that Dispose can restore them for other tests on the
        // shared host.
        _shippedDisk = _cache.GetRemovableDiskSettings();
        _cache.SetConfigCacheItem(ConfigCacheKey.RemovableDiskSettings, new RemovableDiskSettings { RootDirectory = _disk });
    }

    private IServiceProvider Services => _host.App.Services;

    private IUpdateService UpdateService => Services.GetRequiredService<IUpdateService>();

    /// <summary>
    /// Each access builds a new controller, so the update state that Start and Cancel share lives
    /// in the update service, not the controller.
    /// </summary>
    private UpdateController Controller => new(Services.GetRequiredService<ICSWLogger>(), UpdateService, null,
        Services.GetRequiredService<IAuditTrailService>());

    public void Dispose()
    {
        _cache.SetConfigCacheItem(ConfigCacheKey.RemovableDiskSettings, _shippedDisk);
        Directory.Delete(_disk, true);
    }

    [Fact]
    public async Task StartRefusesAVersionNotHigherThanTheRunningOneAndTooLittleSpace()
    {
        // A package whose version equals the running one, needing only one byte, is refused with
        // Cancel_PrepareUpdateFailed and the quoted reason.
        WritePackage(AssemblyUtil.GetVersion()!.ToString(), 1);
        UpdateService.GetPackageInfo();

        ServiceResponse<SoftwareUpdateStartResult> sameVersion = await Controller.StartSoftwareUpdate();

        Assert.Equal(ServiceResponseCode.Cancel_PrepareUpdateFailed, sameVersion.Code);
        Assert.False(sameVersion.Payload.Result);
        Assert.Equal("Installation of lower or identical version of the FenteNex software is impossible.", sameVersion.Payload.FailureReason);

        // A higher version that requires long.MaxValue bytes can never fit, so the start fails
        // with Prepare_NotEnoughSpaceForUpdate before copying anything.
        WritePackage(HigherVersion(), long.MaxValue);
        UpdateService.GetPackageInfo();

        ServiceResponse<SoftwareUpdateStartResult> noSpace = await Controller.StartSoftwareUpdate();

        Assert.Equal(ServiceResponseCode.Prepare_NotEnoughSpaceForUpdate, noSpace.Code);
        Assert.False(noSpace.Payload.Result);
        Assert.False(Directory.Exists("update"));
    }

    [Fact]
    public async Task StartCopiesAHigherVersionAndExportsASupportPackageToTheRemovableDisk()
    {
        WritePackage(HigherVersion(), 1);
        UpdateService.GetPackageInfo();

        try
        {
            ServiceResponse<SoftwareUpdateStartResult> response = await Controller.StartSoftwareUpdate();

            Assert.Equal(ServiceResponseCode.NoError, response.Code);
            Assert.True(response.Payload.Result);
            PrepareUpdateStatusInfo status = UpdateService.GetPreparingUpdateStatus();
            Assert.True(status.IsCompleted);
            Assert.False(status.IsFaulted);
            // CopiedFiles equal to TotalFiles, with the service reporting four, shows that every
            // file of the package was copied.
            Assert.Equal(4, status.TotalFiles);
            Assert.Equal(status.TotalFiles, status.CopiedFiles);
            // The copy goes to "update" relative to the working directory, with each file's
            // content intact.
            Assert.Equal("binary", File.ReadAllText(Path.Combine("update", "bin", "Flash.dll")));
            Assert.Contains(status.ProgressLog, x => x.Message == "Support package has been created and copied to usb stick");
            // Exactly one support package must have been exported into the ZipFilePath folder
            // under the disk root.
            string exported = Assert.Single(Directory.GetFiles(Path.Combine(_disk, _cache.GetSupportPackageSettings().ZipFilePath)));
            using ZipArchive zip = ZipFile.OpenRead(exported);
            Assert.Contains(zip.Entries, x => x.FullName == "Logs/Flash.log");
        }
        finally
        {
            // Cancelling in finally removes the copied "update" folder even when an assertion
            // fails; the check after the block confirms this.
            UpdateService.CancelPreparingUpdate();
        }

        Assert.False(Directory.Exists("update"));
    }

    [Fact]
    public async Task CancelStopsARunningCopyAndRemovesIt()
    {
        // A package made before (as the scheduled upload does) leaves nothing for the cancel to wait for.
        DateTime now = DateTime.UtcNow;
        File.Delete(Services.GetRequiredService<ISupportPackageService>().GeneratePackage(now.AddMinutes(-1), now).PackagePath);
        WritePackage(HigherVersion(), 1);
        // Forty files of 20,000,000 zero bytes, 800,000,000 bytes in all, make the copy last long
        // enough to cancel it partway.
        for (var i = 0; i < 40; i++)
        {
            File.WriteAllBytes(Path.Combine(_disk, "update", "bin", $"part{i}.bin"), new byte[20_000_000]);
        }

        UpdateService.GetPackageInfo();

        // Not awaited, so the copy runs while the loop below waits for its first copied file.
        Task<ServiceResponse<SoftwareUpdateStartResult>> start = Controller.StartSoftwareUpdate();
        while (UpdateService.GetPreparingUpdateStatus().CopiedFiles == 0)
        {
            Thread.Sleep(1); // polled on the test's own thread: an awaited delay may resume after the whole copy under load
        }

        Controller.CancelSoftwareUpdate();

        Assert.False((await start).Payload.Result);
        PrepareUpdateStatusInfo status = UpdateService.GetPreparingUpdateStatus();
        Assert.True(status.IsCancelled);
        Assert.False(status.IsCompleted);
        // Cancelled mid-way: the start reports failure, fewer files are copied than listed, and
        // the "update" folder is gone.
        Assert.True(status.CopiedFiles < status.TotalFiles);
        Assert.False(Directory.Exists("update"));
    }

    [Fact]
    public async Task ASupportPackageUploadedToSuiteArrivesWhole()
    {
        await using WebApplication suite = SuiteServerApp.Create(new[] { "--urls", "http://127.0.0.1:0" });
        await suite.StartAsync();
        string address = suite.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        var suiteConfiguration = Services.GetRequiredService<ISoftwareSuiteConfiguration>();
        string shippedUrl = suiteConfiguration.Url;
        ApplicationSettingsConfigJson shipped = _cache.GetApplicationSettingsConfigJson();
        // A clone with Simulation off replaces the application settings, so the upload is expected
        // to reach the local SuiteServer app; the original object is put back in finally.
        var withoutSimulation = shipped.Clone<ApplicationSettingsConfigJson>();
        withoutSimulation.SoftwareSuite.Simulation = false;
        _cache.SetConfigCacheItem(ConfigCacheKey.ApplicationSettings, withoutSimulation);
        suiteConfiguration.ConnectionSetting = new SuiteConnectionSettings { Url = $"{address}/instrument/v1/" };
        try
        {
            DateTime now = DateTime.UtcNow;
            ServiceResponse response = await Services.GetRequiredService<ISupportPackageService>().UploadToSuiteAsync(now.AddHours(-1), now);

            // The stand-in takes a package only when the SHA1 of the file it received is the checksum sent with it.
            Assert.Equal(ServiceResponseCode.Success, response.Code);
            // Exactly one recorded request may go to the service/log path.
            RecordedRequest upload = Assert.Single(suite.Services.GetRequiredService<SuiteState>().Requests, r => r.Path.StartsWith("/instrument/v1/service/log"));
            // The app records the upload as "file:" plus the package name plus a positive byte
            // count, for example "file:SupportPackage_SIM-0001_<date>_<time>.zip:5120 bytes".
            Assert.Matches(@"^file:SupportPackage_SIM-0001_\d{8}_\d{6}\.zip:[1-9]\d* bytes$", upload.Body);
        }
        finally
        {
            suiteConfiguration.ConnectionSetting = new SuiteConnectionSettings { Url = shippedUrl };
            _cache.SetConfigCacheItem(ConfigCacheKey.ApplicationSettings, shipped);
        }
    }

    [Fact]
    public void SupportPackageHoldsTheLogsTheSettingsWithoutPasswordsAndTheCommandOutputs()
    {
        DateTime now = DateTime.UtcNow;
        SupportPackageGenerationResult result = Services.GetRequiredService<ISupportPackageService>()
            .GeneratePackage(now.AddHours(-1), now);

        try
        {
            Assert.True(result.IsSuccess);
            Assert.False(result.LogsDirectoriesAreEmpty);
            // The package name carries the requested end time, formatted to the second.
            Assert.Equal($"SupportPackage_SIM-0001_{now:yyyyMMdd_HHmmss}.zip", result.PackageName);
            using ZipArchive zip = ZipFile.OpenRead(result.PackagePath);
            Assert.Contains(zip.Entries, x => x.FullName == "Logs/Flash.log");

            string users = Read(zip, "Config/HardcodedUsers.json");
            // Password hashes in the packaged users file are masked as "***", and the given hash
            // string must not appear.
            Assert.Contains("\"PasswordHash\": \"***\"", users);
            Assert.DoesNotContain(":FjzbCQSqeTN3ia1UFQ2cx3qfVtc=", users);

            string journal = Read(zip, "Journal-info.txt");
            // The journal and system files put a dashed header naming each command before its
            // output.
            Assert.StartsWith("--------------| journalctl --utc --no-pager -o short-iso-precise --since \"", journal);
            string system = Read(zip, "System-info.txt");
            Assert.Contains("--------------| uname -a |--------------", system);
            Assert.Contains("--------------| df -h |--------------", system);
        }
        finally
        {
            File.Delete(result.PackagePath);
        }
    }

    [Fact]
    public void JournalOfATimeRangeOrWhyItCouldNotBeReadIsWrittenToTheLogsFolder()
    {
        DateTime now = DateTime.UtcNow;
        // The expected file name is built from the end time passed below, formatted to the second.
        string path = Path.Combine(_host.LogDirectory, $"Journal_{now:yyyyMMdd_HHmmss}.log");

        Services.GetRequiredService<IJournalLogsService>().DumpJournalLogs(now.AddHours(-6), now);

        try
        {
            Assert.True(File.Exists(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task UploadWorkerQueuesAScheduledUploadWhenDue()
    {
        string directory = Directory.CreateTempSubdirectory("flash-db-").FullName;
        // A separate CacheService is read from the config folder next to the test binaries, so the
        // database path and PingFrequency changes stay out of the host's cache.
        var cache = new CacheService(Path.Combine(AppContext.BaseDirectory, CacheService.CONFIG_DIRECTORY));
        cache.GetApplicationSettingsConfigJson().SQLiteSettings.ConnectionString = $"Data Source={Path.Combine(directory, "Flash.db")}";
        cache.GetSupportPackageSettings().PingFrequency = 1;
        var services = new ServiceCollection();
        services.AddSingleton<ICacheService>(cache);
        services.AddSingleton<IInstrumentDiskSpaceService, InstrumentDiskSpaceService>();
        services.AddCswLogging();
        services.AddSingleton<IJsonConverter, JsonNetSerializer>();
        services.ConfigureFlashEntitiesServices();
        ServiceProvider database = services.BuildServiceProvider();
        string package = null;
        try
        {
            using (IServiceScope scope = database.CreateScope())
            {
                // The schema is created in its own scope before the worker queries the repository.
                await scope.ServiceProvider.GetRequiredService<IDatabaseMigrator>().MigrateAsync();
            }

            // The worker type is looked up by its full name in the abstractions' assembly; if the
            // name doesn't resolve, the ! still lets null through and CreateInstance throws.
            Type workerType = typeof(ISupportPackageUploadWorker).Assembly
                .GetType("Flash.Features.Business.SupportPackages.Core.Worker.SupportPackageUploadWorker")!;
            // The cache and repository factory are passed explicitly so the worker uses the test
            // database; CreateInstance resolves its other dependencies from the host.
            var worker = (ISupportPackageUploadWorker)ActivatorUtilities.CreateInstance(Services, workerType, cache,
                database.GetRequiredService<Func<ISynchronizationTaskRepository>>());
            worker.StartWorker();

            ISynchronizationTaskRepository repository = database.GetRequiredService<Func<ISynchronizationTaskRepository>>()();
            // The loop polls up to 100 times, 100 ms apart, about 10 seconds, until a scheduled
            // upload task exists.
            for (var i = 0; i < 100 && await repository.GetScheduledSupportPackageUploadTasksCountAsync() == 0; i++)
            {
                await Task.Delay(100);
            }

            worker.StopWorker();

            var task = Assert.Single(await repository.GetUnpurgedTasksAsync());
            package = task.Path;
            Assert.Equal(SynchronizationActivityEnum.SupportPackageUpload, task.SynchronizationActivity);
            Assert.Equal(SynchronizationStatusEnum.WaitingForProcess, task.SynchronizationStatus);
            Assert.True(File.Exists(package));
            // Parameter4 stores the package's start and end timestamps, separated by a comma, in
            // the pattern shown.
            Assert.Matches(@"^\d\d/\d{1,2}/\d{4} \d\d:\d\d:\d\d\.\d{5},\d\d/\d{1,2}/\d{4} \d\d:\d\d:\d\d\.\d{5}$", task.Parameter4);
            // As the synchronizer reads it back: the package's range, a day and half an hour up to when it was made.
            var upload = Assert.IsAssignableFrom<IFlashScheduledSupportPckgToUpload>(database
                .GetRequiredService<IFlashDataModelConverter>().ConvertSynchronizationTaskToIFlashTaskParam(task));
            // 24 * 60 + 30 = 1470 minutes, so the range reaches back a day and half an hour from
            // its end time.
            Assert.Equal(TimeSpan.FromMinutes(24 * 60 + 30), upload.ToDate - upload.FromDate);
            Assert.InRange(DateTime.UtcNow - upload.ToDate, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }
        finally
        {
            if (package != null)
            {
                File.Delete(package);
            }

            await database.DisposeAsync();
            // SQLite keeps pooled connections open, so the pools are cleared before the database
            // folder is deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(directory, true);
        }
    }

    private static string HigherVersion()
    {
        Version running = AssemblyUtil.GetVersion()!;
        return new Version(running.Major, running.Minor, running.Build + 1, 0).ToString();
    }

    private void WritePackage(string version, long requiredSpace)
    {
        string update = Path.Combine(_disk, "update");
        Directory.CreateDirectory(Path.Combine(update, "bin"));
        // Doubled braces in the interpolated string produce literal JSON braces; calling this
        // again overwrites the same files, so a second package replaces the first.
        File.WriteAllText(Path.Combine(update, "package.json"), $"{{ \"Version\": \"{version}\" }}");
        File.WriteAllText(Path.Combine(update, "UpdateSettings.json"), $"{{ \"RequiredSpaceInByte\": {requiredSpace} }}");
        File.WriteAllText(Path.Combine(update, "bin", "Flash.dll"), "binary");
    }

    private static string Read(ZipArchive zip, string entry)
    {
        // GetEntry returns null for a missing entry, so Open then throws and the test fails.
        using var reader = new StreamReader(zip.GetEntry(entry)!.Open());
        return reader.ReadToEnd();
    }
}
