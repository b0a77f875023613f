/*
 * Builds a support package zip and either copies it to a removable disk or uploads it, publishing
 * each status change on the message bus. Each public operation first calls
 * RecreateCancellationTokenSource, which swaps in a fresh token source and resets the completion
 * event. It then runs GeneratePackageInternal, which describes the package and writes the zip
 * under a lock so that only one generation runs at a time. Each operation's finally block deletes
 * the temporary zip where it has one and sets the completion event. That event lets
 * CancelExporting cancel the current token and block until the running operation has unwound.
 */
using Flash.Configuration;
using Flash.Features.Business.SupportPackages.Abstractions;
using Flash.Features.Business.SupportPackages.Core.Service.Builder;
using Flash.Features.Business.SupportPackages.Core.Service.Package;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Common.ServiceResponse;
using Talbetra.Flash.Common.Logger;
using Flash.Common.Services.RemovableDisk.Abstractions;
using Flash.Connectors.SuiteConnector.Abstractions.Api.Upload;
using Flash.DataModel;
using Flash.DataModel.Database.Interface;
using Flash.DataModel.EventArguments;
using Flash.Infrastructure.Messaging.Abstractions.Deprecated;
using Flash.Utils.FileSystem;
using Flash.Utils.Time;
using Redbus.Events;
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Flash.Features.Business.SupportPackages.Core.Service.Generator;
using Flash.Storages.Entities.LegacyModel;

namespace Flash.Features.Business.SupportPackages.Core.Service
{
    internal class SupportPackageService : ISupportPackageService
    {
        private readonly ICacheService _cacheService;
        private readonly ICSWLogger _logger;

        private readonly IRemovableDiskService _diskService;

        private readonly IFileSystemUtility _fileSystemUtility;

        private readonly IDelayer _delayer;
        private readonly ISupportPackageBuilder _supportPackageBuilder;
        private readonly ISupportPackageGenerator _supportPackageGenerator;

        private readonly IUploadApiService _uploadApiService;

        /// <summary>
        /// Serializes GeneratePackageInternal across exports, uploads and scheduled generation.
        /// </summary>
        private readonly object _compressLock = new object();
        /// <summary>
        /// One shared args instance: each status change mutates it and publishes the same object.
        /// </summary>
        private readonly SupportPackageEventArgs _eventArgs;
        /// <summary>
        /// Starts signaled, so a wait with no operation in flight returns at once. It is reset when
        /// an operation starts and set again in that operation's finally.
        /// </summary>
        private readonly ManualResetEvent _mreExportOrUploadComplete = new ManualResetEvent(true);
        private readonly object _syncCancel = new object();

        private CancellationTokenSource _ctsExportOrUpload;

        public SupportPackageService(IRemovableDiskService diskService,
                                     ISupportPackageBuilder supportPackageBuilder,
                                     ICSWLogger logger,
                                     ICacheService cacheService,
                                     ISupportPackageGenerator supportPackageGenerator,
                                     IUploadApiService uploadApiService,
                                     IFileSystemUtility fileSystemUtility,
                                     IDelayer delayer)
        {
            _logger = logger;
            _diskService = diskService;
            _supportPackageBuilder = supportPackageBuilder;
            _logger = logger;
            _cacheService = cacheService;
            _supportPackageGenerator = supportPackageGenerator;
            _uploadApiService = uploadApiService;
            _fileSystemUtility = fileSystemUtility;
            _delayer = delayer;
            _eventArgs = new SupportPackageEventArgs(SupportPackageStatus.None);
        }

        /// <summary>
        /// Cancels whichever operation last created the token source, waits until that operation's
        /// finally sets the completion event, then publishes Canceled. With no source ever created
        /// it returns at once. If the last operation already finished, the event is already set, so
        /// it returns straight away but still publishes Canceled. It returns true on every path.
        /// </summary>
        public bool CancelExporting()
        {
            CancellationTokenSource cts;
            // The source is read under the lock but cancelled outside it, so the possibly long
            // wait below runs without holding _syncCancel.
            lock (_syncCancel)
            {
                cts = _ctsExportOrUpload;
            }
            if (cts is null)
            {
                return true;
            }

            cts.Cancel();
            _mreExportOrUploadComplete.WaitOne();
            UpdateSupportPackageEvent(SupportPackageStatus.Canceled);
            return true;
        }

        /// <summary>
        /// Checks the disk is present, generates the zip beside the executable, checks free space,
        /// copies the zip into the configured folder on the disk, then polls until the copy has the
        /// source's size. When generation neither succeeds nor is canceled, the copy is skipped and
        /// the result rests on the empty-logs check below, otherwise Ok.
        /// </summary>
        public async Task<ServiceResponse> ExportToRemovable(DateTime fromDate, DateTime toDate)
        {
            string tempZipFilePath = null;
            try
            {
                // Created inside the try so the finally always sets the completion event this call
                // resets.
                CancellationToken token = RecreateCancellationTokenSource();
                _logger.LogInfo($"Start generate support package from {fromDate} to {toDate}");
                if (!_diskService.IsRemovableDiskPresent())
                {
                    _logger.LogError($"Cannot generate support package reason: {ServiceResponseCode.RemovableDeviceDisconnectedDuringSupportPackageGeneration}");
                    return new ServiceResponse(ServiceResponseCode.RemovableDeviceDisconnectedDuringSupportPackageGeneration);
                }

                UpdateSupportPackageEvent(SupportPackageStatus.Collecting);
                SupportPackageGenerationResult generatePackageResult = GeneratePackageInternal(fromDate, toDate);
                // Stored before any early return so the finally deletes the temporary zip on every
                // later path.
                tempZipFilePath = generatePackageResult.PackagePath;
                if (generatePackageResult.Canceled)
                {
                    _logger.LogInfo("Support Package - export to removable canceled.");
                    UpdateSupportPackageEvent(SupportPackageStatus.Canceled);
                    return new ServiceResponse(ServiceResponseCode.Ok);
                }

                if (generatePackageResult.IsSuccess)
                {
                    long zipFileSize = _fileSystemUtility.GetFileSize(generatePackageResult.PackagePath);
                    long freeDiskSpace = _diskService.GetPrimaryRemovableFreeDiskSpace();
                    // A margin of 500000 is required on top of the zip size: a zip of 2000000
                    // needs at least 2500000 free in the same units.
                    if (zipFileSize + 500000 > freeDiskSpace)
                    {
                        _logger.LogError($"Not enough free disk space. Support package needs a total {zipFileSize / 1000} M, additional {(zipFileSize - freeDiskSpace) / 1000} M disk space is required.");
                        UpdateSupportPackageEvent(SupportPackageStatus.Canceled);
                        return new ServiceResponse(ServiceResponseCode.NotEnoughSpaceOnRemovableDevice);
                    }
                    SupportPackageConfigJson packageSettings = _cacheService.GetSupportPackageSettings();
                    string supportPackageDir = Path.Combine(_diskService.GetPrimaryRemovableDiskRootDirectory(), packageSettings.ZipFilePath);
                    _fileSystemUtility.CreateDirectory(supportPackageDir);
                    string destinationZipPath = Path.Combine(supportPackageDir, generatePackageResult.PackageName);
                    _fileSystemUtility.Copy(generatePackageResult.PackagePath, destinationZipPath, true);
                    // Success is judged by the destination existing with exactly the source's
                    // size, not by Copy returning.
                    bool successfullyCopied = IsFileSuccessfullyCopied(destinationZipPath, zipFileSize);
                    var numberOfTries = 0;
                    // Polls about once a second. The counter runs from 0 to
                    // TimeForPackageSavingInSeconds inclusive, so a setting of 5 allows up to 6
                    // rechecks after the first one; cancellation ends the loop early.
                    while (numberOfTries <= packageSettings.TimeForPackageSavingInSeconds && !successfullyCopied && !token.IsCancellationRequested)
                    {
                        numberOfTries++;
                        _logger.LogDebug($"Try #${numberOfTries}");
                        await _delayer.DelayAsync(TimeSpan.FromMilliseconds(1000), token);
                        successfullyCopied = IsFileSuccessfullyCopied(destinationZipPath, zipFileSize);
                    }

                    var canceled = token.IsCancellationRequested;
                    if (successfullyCopied && !canceled)
                    {
                        // The disk is synced only after the size check passes and no cancel has
                        // arrived.
                        _diskService.SafelySyncDisk();
                        UpdateSupportPackageEvent(SupportPackageStatus.Available);
                    }
                    else if (canceled)
                    {
                        _logger.LogInfo("Package canceled while saving");
                        UpdateSupportPackageEvent(SupportPackageStatus.Canceled);
                    }
                    else
                    {
                        _logger.LogError("Package download was canceled due to exceeding timeout.");
                        UpdateSupportPackageEvent(SupportPackageStatus.Canceled);
                        return new ServiceResponse<string>(ServiceResponseCode.SupportPackageExceedingTimeout, "Package download was canceled due to exceeding timeout.");
                    }
                }

                // Also reached after a successful copy, so a package already saved to the disk
                // still returns SupportPackageLogNotFound when no logs directory had files.
                if (generatePackageResult.LogsDirectoriesAreEmpty)
                {
                    _logger.LogError("Cannot create support package. Log files from date range not found.");
                    return new ServiceResponse(ServiceResponseCode.SupportPackageLogNotFound);
                }

                _logger.LogInfo($"Generate support package from {fromDate} to {toDate} finished with success");
                return new ServiceResponse(ServiceResponseCode.Ok);
            }
            catch (Exception ex)
            {
                // IOExceptions get an extra hint about invalid path characters. Every exception is
                // then reported as Canceled, with the timeout code and the exception's message.
                _logger.LogException(ex is IOException ? "Check if the name of SP or destination path doesn't contain not allowed signs. Message: " + ex.Message : ex.Message, ex);
                UpdateSupportPackageEvent(SupportPackageStatus.Canceled);
                return new ServiceResponse<string>(ServiceResponseCode.SupportPackageExceedingTimeout, ex.Message);
            }
            finally
            {
                _fileSystemUtility.DeleteFileIgnoreErrors(tempZipFilePath);
                _mreExportOrUploadComplete.Set();
            }
        }

        /// <summary>
        /// Generates the zip without copying or uploading it and leaves the file in place; the
        /// completion event is set afterwards so CancelExporting can return.
        /// </summary>
        public SupportPackageGenerationResult GeneratePackage(DateTime since, DateTime until)
        {
            RecreateCancellationTokenSource();
            try
            {
                return GeneratePackageInternal(since, until);
            }
            finally
            {
                _mreExportOrUploadComplete.Set();
            }
        }

        /// <summary>
        /// Publishes Uploading, generates the zip and sends it through the upload API; an Ok
        /// response maps to Available and any other code to Canceled. A failed or canceled
        /// generation returns Ok without publishing another status. Empty logs return
        /// SupportPackageLogNotFound before any upload.
        /// </summary>
        public async Task<ServiceResponse> UploadToSuiteAsync(DateTime fromDate, DateTime toDate)
        {
            RecreateCancellationTokenSource();

            string tempZipFilePath = null;
            try
            {
                UpdateSupportPackageEvent(SupportPackageStatus.Uploading);

                SupportPackageGenerationResult generatePackageResult = GeneratePackageInternal(fromDate, toDate);

                if (!generatePackageResult.IsSuccess)
                {
                    return new ServiceResponse(ServiceResponseCode.Ok);
                }
                tempZipFilePath = generatePackageResult.PackagePath;

                if (generatePackageResult.LogsDirectoriesAreEmpty)
                {
                    return new ServiceResponse(ServiceResponseCode.SupportPackageLogNotFound);
                }
                ServiceResponse result;
                // The upload object is disposed as soon as the upload call completes, before the
                // status is published.
                using (IFlashSupportPckgToUpload uploadSP =
                    new FlashSupportPckgToUpload(fromDate, toDate, generatePackageResult.PackagePath,
                        generatePackageResult.PackageName))
                {
                    result = await _uploadApiService.UploadSupportPackageAsync(uploadSP);
                }

                SupportPackageStatus supportPackageStatus = result.Code == ServiceResponseCode.Ok ?
                    SupportPackageStatus.Available :
                    SupportPackageStatus.Canceled;

                UpdateSupportPackageEvent(supportPackageStatus);

                return result;
            }
            catch (TaskCanceledException ex)
            {
                return ReportUploadSupportPackageException(ex, 
                    ServiceResponseCode.SupportPackageUploadCanceledDueToTimeout);
            }
            catch (HttpRequestException ex)
            {
                return ReportUploadSupportPackageException(ex, 
                    ServiceResponseCode.SupportPackageUploadCanceledDueToTimeout);
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    $"During upload package to Software Suite unexpected exception occurs {ServiceResponseCode.UnhandledException}");
                return ReportUploadSupportPackageException(ex, ServiceResponseCode.UnhandledException);
            }
            finally
            {
                _fileSystemUtility.DeleteFileIgnoreErrors(tempZipFilePath);
                _mreExportOrUploadComplete.Set();
            }
        }

        /// <summary>
        /// Runs under _compressLock, so a second caller waits for the first generation to finish.
        /// The builder describes the package for the date range, and the generator writes it as a
        /// zip named after the package in the executing assembly's directory, watching the current
        /// operation's token. Exceptions are logged and rethrown unchanged.
        /// </summary>
        private SupportPackageGenerationResult GeneratePackageInternal(DateTime since, DateTime until)
        {
            lock (_compressLock)
            {
                _logger.LogInfo($"Generating support package, since {since:yyyy-MM-dd HH:mm:ss}, until {until:yyyy-MM-dd HH:mm:ss}.");

                try
                {
                    string executablePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    SupportPackage package = _supportPackageBuilder.BuildPackage(new SupportPackageBuildOptions(since, until));
                    string destinationZipPath = Path.Combine(executablePath, package.PackageName);
                    SupportPackageGenerationResult generationResult = _supportPackageGenerator.Generate(package, destinationZipPath, GetCancellationToken());

                    if (generationResult.Canceled)
                    {
                        _logger.LogInfo("Support Package generation canceled.");
                    }
                    else if (generationResult is {IsSuccess: true, HasSkippedFiles: true})
                    {
                        _logger.LogWarn($"Some files couldn't be copied to Support Package: {generationResult.SkippedFiles.Count} file(s)");
                    }

                    return generationResult;
                }
                catch (Exception ex)
                {
                    _logger.LogError("Unable to generate support package.", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Falls back to CancellationToken.None when no source has been created, so generation
        /// can't be canceled in that case.
        /// </summary>
        private CancellationToken GetCancellationToken()
        {
            lock (_syncCancel)
            {
                return _ctsExportOrUpload?.Token ?? CancellationToken.None;
            }
        }

        /// <summary>
        /// PublishAsync's task is not awaited, so the status is handed to the bus without waiting
        /// for subscribers.
        /// </summary>
        private static void InvokeEventNotification(SupportPackageEventArgs e)
        {
            RedbusMessageBus.Instance.EventBus.PublishAsync(new PayloadEvent<SupportPackageEventArgs>(e));
        }

        /// <summary>
        /// Returns true only if the file exists and its size equals expectedSize exactly. A missing
        /// file is logged and returns false without a size lookup.
        /// </summary>
        private bool IsFileSuccessfullyCopied(string path, long expectedSize)
        {
            bool resultIfExists = _fileSystemUtility.FileExists(path);

            if (!resultIfExists)
            {
                _logger.LogDebug("File " + path + " was not copied");
                return false;
            }

            var resultIfSize = _fileSystemUtility.GetFileSize(path);
            _logger.LogDebug($"File {path} and expected size {expectedSize}: result: exists {resultIfExists} size: {resultIfSize}");
            return resultIfSize == expectedSize;
            
        }

        /// <summary>
        /// Disposes the previous source and replaces it, so CancelExporting afterwards targets only
        /// the newest operation. Resetting the completion event here means every caller must set it
        /// in a finally, or CancelExporting would block indefinitely.
        /// </summary>
        private CancellationToken RecreateCancellationTokenSource()
        {
            lock (_syncCancel)
            {
                _ctsExportOrUpload?.Dispose();
                _ctsExportOrUpload = new CancellationTokenSource();
                _mreExportOrUploadComplete.Reset();
                return _ctsExportOrUpload.Token;
            }
        }

        private ServiceResponse ReportUploadSupportPackageException(Exception ex,
            ServiceResponseCode responseCode)
        {
            _logger.LogException(ex.Message, ex);
            UpdateSupportPackageEvent(SupportPackageStatus.Canceled);
            return new ServiceResponse<string>(responseCode, ex.Message);
        }

        private void UpdateSupportPackageEvent(SupportPackageStatus status)
        {
            _eventArgs.SetSPStatus(status);
            InvokeEventNotification(_eventArgs);
        }
    }
}
