/*
 * Prepares a software update from a removable disk. A scan finds the disk's "update" folder and
 * its package.json and records that folder as the source path. A later start checks that the
 * package version is newer than the running assembly, then a background task copies the folder
 * into a local "update" directory and exports a support package to the removable disk. Callers,
 * the copy callback and the task share the progress log, the file counts, the
 * completed/cancelled/faulted flags and the cancellation source, mostly under _sync. A non-null
 * cancellation source marks a running preparation, and the task clears it when it ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flash.Configuration;
using Flash.Configuration.Extensions;
using Flash.Common.ServiceResponse;
using Flash.Features.Business.ResourcesAvailability.Abstractions;
using Flash.Features.Business.SoftwareUpdate.Abstractions;
using Flash.Features.Business.SupportPackages.Abstractions;
using Flash.Common.Services.RemovableDisk.Abstractions;
using Flash.Utils.Misc.Extensions;
using Talbetra.Flash.Common.Logger;
using Flash.Utils.Time;
using Flash.Utils.FileSystem;
using Flash.Utils.Application;

namespace Flash.Features.Business.SoftwareUpdate.Core
{
	internal class UpdateService : IUpdateService
	{
		#region Private fields

		private const string CANCELLED_BY_THE_USER_MESSAGE = "Cancelled by the user";
		private const string CANCELLING_CONSTANT = "Cancelling";
		private const string FOUND_UPDATE_FOLDER_MESSAGE = "Found update folder";
		private const string IO_EXCEPTION_HAS_OCCURRED_FAILURE_MESSAGE = "An exception occurred while copying files from the removable disk";
		private const string NO_PACKAGE_JSON_FOUND_MESSAGE = "No 'package.json' file found in update directory";
		private const string CREATED_DIRECTORY_MESSAGE = "Created directory";
		private const string DELETED_DIRECTORY_MESSAGE = "Deleted directory";
		private const string COPIED_FILE_TO_MESSAGE = "Copied file to";
		private const string NO_REMOVABLE_DISK_FOUND_MESSAGE = "No removable disk found";
		private const string NO_UPDATE_DIRECTORY_FOUND_MESSAGE = "No update directory found in removable disk";
		private const string NO_UPDATE_SETTINGS_JSON_FOUND_MESSAGE = "No 'UpdateSettings.json' file found in update directory";
		private const string NOT_ENOUGH_DISK_SPACE_FAILURE_MESSAGE = "Update procedure failed as there was not enough space on the disk.";
		private const string PREPARE_UPDATE_IS_ALREADY_IN_PROGRESS_MESSAGE = "Prepare update is already in progress";
		private const string SCAN_IN_PROGRESS_MESSAGE = "Scanning for update in removable disk ...";
		private const string SOURCE_PATH_NOT_SPECIFIED_FAILURE_MESSAGE = "Source path has not been specified. A scan for the update must be performed first.";
		private const string UNKNOWN_EXCEPTION_OCCURRED_FAILURE_MESSAGE = "An unknown exception occurred while preparing the update";
		private const string UPDATE_PREPARATION_ALREADY_IN_PROGRESS_MESSAGE = "Preparation of the update already in progress";
		private const string CANNOT_UPDATE_TO_LOWER_OR_IDENTICAL_VERSION = "Installation of lower or identical version of the FenteNex software is impossible.";

		private readonly ICSWLogger _logger;
		private readonly IFileSystemUtility _fileSystemUtility;
		private readonly IRemovableDiskService _diskService;
		private readonly IInstrumentDiskSpaceService _diskSpaceService;
		private readonly IJsonDeserializer<PackageInfo> _jsonDeserializerPackageInfo;
		private readonly IJsonDeserializer<UpdateSettings> _jsonDeserializerUpdateSettings;
		private readonly ISupportPackageService _supportPackageService;
		private readonly ISystemClock _systemClock;
		/// <summary>
		/// A relative name used two ways: as the folder looked up under the removable disk's root,
		/// and as the local copy destination resolved against the process's current directory.
		/// </summary>
		private readonly string _targetPath;

		/// <summary>
		/// Guards the progress log, the source path and the cancellation source, which callers and
		/// the background copy task reach concurrently.
		/// </summary>
		private readonly object _sync = new();

		private bool _isCancelled;
		private bool _isCompleted;
		private bool _isFaulted;
		/// <summary>
		/// Non-null only while a preparation runs; ScanUpdate and TryStartPreparingUpdate throw
		/// while it is set, and the task's finally block disposes and clears it.
		/// </summary>
		private CancellationTokenSource _cancellationTokenSource;
		/// <summary>
		/// Replaced with a fresh list on each start; readers get copies through GetProgressLog.
		/// </summary>
		private IList<UpdateLog> _progressLog;

		private int _filesCopied;
		/// <summary>
		/// Includes one extra entry for the support package, which the task matches by incrementing
		/// _filesCopied after the export.
		/// </summary>
		private int _totalFiles;
		private string _sourcePath;
		private Task<bool> _task;

		#endregion

		#region Constructor

		public UpdateService(IRemovableDiskService diskService,
							 ICSWLogger logger,
							 IFileSystemUtility fileSystemUtility,
							 ISupportPackageService supportPackageService,
							 IInstrumentDiskSpaceService diskSpaceService,
							 IJsonDeserializer<UpdateSettings> jsonDeserializerUpdateSettings,
							 IJsonDeserializer<PackageInfo> jsonDeserializerPackageInfo,
							 ISystemClock systemClock)
		{
			_diskService = diskService;
			_targetPath = "update";
			_logger = logger;
			_fileSystemUtility = fileSystemUtility;
			_supportPackageService = supportPackageService;
			_diskSpaceService = diskSpaceService;
			_jsonDeserializerUpdateSettings = jsonDeserializerUpdateSettings;
			_jsonDeserializerPackageInfo = jsonDeserializerPackageInfo;
			_progressLog = new List<UpdateLog>();
			_systemClock = systemClock;
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Acts only when the local update folder exists: if a preparation is running it cancels
		/// both the copy token and the support package export, then deletes the local folder. The
		/// cancelled flag is set even when no folder existed, which also empties the log that
		/// status queries return.
		/// </summary>
		public void CancelPreparingUpdate()
		{
			lock (_sync)
			{
				if (Directory.Exists(_targetPath))
				{
					if (_cancellationTokenSource != null)
					{
						_logger.LogInfo(CANCELLING_CONSTANT);
						_cancellationTokenSource.Cancel();
						_supportPackageService.CancelExporting();
					}
					Directory.Delete(_targetPath, true);
					_logger.LogInfo(DELETED_DIRECTORY_MESSAGE + " " + _targetPath);
				}
			}
			_isCompleted = false;
			_isCancelled = true;
		}

		/// <summary>
		/// Runs a fresh scan, which sets or clears _sourcePath as a side effect. A missing disk,
		/// folder or package.json gives a null Version, and so does any exception, including the
		/// one thrown while a preparation is running.
		/// </summary>
		public PackageInfo GetPackageInfo()
		{
			lock (_sync)
			{
				try
				{
					ScanUpdate(out string version);
					
					return new PackageInfo { Version = version };
				}
				catch
				{
					return new PackageInfo { Version = null };
				}
			}
		}

		public PrepareUpdateStatusInfo GetPreparingUpdateStatus()
		{
			// Counts and flags are read without the lock, so a snapshot may mix values from
			// slightly different moments; only the log is copied under the lock.
			return new PrepareUpdateStatusInfo
			{
				ProgressLog = GetProgressLog(),
				CopiedFiles = _filesCopied,
				TotalFiles = _totalFiles,
				IsCompleted = _isCompleted,
				IsCancelled = _isCancelled,
				IsFaulted = _isFaulted
			};
		}

		/// <summary>
		/// Reads RequiredSpaceInByte from UpdateSettings.json in the disk's update folder and
		/// compares it with the instrument's free space; for example 500 free against 800 required
		/// returns false.
		/// </summary>
		public bool IsEnoughSpaceForUpdate()
		{
			var driveInfo = _diskService.GetPrimaryRemovableDisk();
			if (driveInfo == null)
			{
				_logger.LogInfo(NO_REMOVABLE_DISK_FOUND_MESSAGE);
				return false;
			}
			var path = Path.Combine(driveInfo.Name, _targetPath);
			var jsonPath = Path.Combine(path, "UpdateSettings.json");

			if (!_fileSystemUtility.FileExists(jsonPath))
			{
				_logger.LogInfo($"{NO_UPDATE_SETTINGS_JSON_FOUND_MESSAGE} (path: {jsonPath})");
				return false;
			}

			var updateSettings = _jsonDeserializerUpdateSettings.Deserialize(jsonPath);
			var freeSpaceInBytes = _diskSpaceService.FreeSpaceInBytes;

			// A lifted comparison: if the settings deserialize to null, the comparison is false
			// and the method reports enough space.
			if (freeSpaceInBytes < updateSettings?.RequiredSpaceInByte)
			{
				_logger.LogInfo($"No enough space for update. Required {updateSettings.RequiredSpaceInByte}, current free space {freeSpaceInBytes} ");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Preconditions throw rather than fill the out parameters: a successful scan must have set
		/// the source path, no preparation may be running, and the package must be strictly newer.
		/// </summary>
		public Task<bool> TryStartPreparingUpdate(out ServiceResponseCode serviceResponseCode, out string failureMessage)
		{
			lock (_sync)
			{
				if (string.IsNullOrEmpty(_sourcePath))
				{
					throw new InvalidOperationException(SOURCE_PATH_NOT_SPECIFIED_FAILURE_MESSAGE);
				}
				if (_cancellationTokenSource != null)
				{
					throw new InvalidOperationException(UPDATE_PREPARATION_ALREADY_IN_PROGRESS_MESSAGE);
				}

				var result = CompareVersions();

				// CompareVersions is negative only when the installed version is older than the
				// package, so zero or positive blocks the update.
				if (result >= 0)
				{
					throw new InvalidOperationException(CANNOT_UPDATE_TO_LOWER_OR_IDENTICAL_VERSION);
				}


				_filesCopied = 0;
				_totalFiles = 0;
				_isCompleted = false;
				_isCancelled = false;
				_isFaulted = false;
				_progressLog = new List<UpdateLog>();

				failureMessage = string.Empty;
				serviceResponseCode = ServiceResponseCode.NoError;

				// If enumeration throws, the exception leaves before a cancellation source exists,
				// so no preparation is marked as running.
				TryCalculateTotalAmountOfFilesFromUpdateFolder();

				// Created before the task starts because the task body and Task.Run both read this
				// field.
				_cancellationTokenSource = new CancellationTokenSource();
				StartNewUpdatePreparingTask(out failureMessage);

				return _task;
			}
		}

		private int CompareVersions()
		{
			TryGetVersionFromJson(_sourcePath, out var usbPackageVersion);
			Version tempUsbVersion = null;
			var revUsb = 0;
			if (usbPackageVersion != null)
			{
				tempUsbVersion = new Version(usbPackageVersion);
				revUsb = tempUsbVersion.Revision;
				// The three-part constructor rejects a build of -1, so a version string with fewer
				// than three components throws here.
				tempUsbVersion = new Version(tempUsbVersion.Major, tempUsbVersion.Minor, tempUsbVersion.Build);
			}


			var currentInstrumentVersion = AssemblyUtil.GetVersion();
			var revInstrument = currentInstrumentVersion.Revision;
			currentInstrumentVersion = new Version(currentInstrumentVersion.Major, currentInstrumentVersion.Minor, currentInstrumentVersion.Build);

			var productVersionCompareResult = currentInstrumentVersion.CompareTo(tempUsbVersion);

			if (productVersionCompareResult == 0)
			{
				if (revInstrument == revUsb)
				{
					return 0;
				}

				return -1;
			}
			return productVersionCompareResult;
		}

		private async Task ExportSupportPackage()
		{
			// Exports the last day of data, from UtcNow minus one day up to UtcNow. Response codes
			// other than the two handled below add no log entry, and the update still proceeds.
			var response = await _supportPackageService.ExportToRemovable(_systemClock.UtcNow.AddDays(-1), _systemClock.UtcNow);
			if (response.Code == ServiceResponseCode.NoError)
			{
				_progressLog.Add(new UpdateLog(UpdateLogType.Info, "Support package has been created and copied to usb stick"));
			}
			else if (response.Code == ServiceResponseCode.InsufficientDiskSpace)
			{
				_progressLog.Add(new UpdateLog(UpdateLogType.Warn, "Support package was not copied to USB stick due to insufficient disk space. Instrument update is continued"));
			}
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Returns a copy so callers can enumerate it while the copy task keeps appending; after
		/// cancellation it returns an empty list.
		/// </summary>
		private List<UpdateLog> GetProgressLog()
		{
			lock (_sync)
			{
				return _isCancelled
					? new List<UpdateLog>()
					: _progressLog.ToList();
			}
		}

		/// <summary>
		/// Marks the preparation faulted, logs the failure, and removes any partially copied local
		/// folder.
		/// </summary>
		private void HandlePreparingUpdateException(Exception e)
		{
			_isFaulted = true;
			lock (_sync)
			{
				_progressLog.Add(new UpdateLog(UpdateLogType.Error, ServiceResponseCode.Failure.ToString()));
				_logger.LogException(ServiceResponseCode.Failure.GetDescription(), e);
			}
			if (!Directory.Exists(_targetPath))
			{
				return;
			}
			Directory.Delete(_targetPath, true);
			_logger.LogInfo(DELETED_DIRECTORY_MESSAGE + " " + _targetPath);
		}

		/// <summary>
		/// Clears _sourcePath first so that a failed scan also blocks a later start; the path is
		/// set only once package.json is found and read.
		/// </summary>
		private bool ScanUpdate(out string version)
		{
			lock (_sync)
			{
				if (_cancellationTokenSource != null)
				{
					throw new InvalidOperationException(PREPARE_UPDATE_IS_ALREADY_IN_PROGRESS_MESSAGE);
				}

				version = null;
				_sourcePath = null;

				_logger.LogInfo(SCAN_IN_PROGRESS_MESSAGE);

				var driveInfo = _diskService.GetPrimaryRemovableDisk();
				if (driveInfo == null)
				{
					_logger.LogInfo(NO_REMOVABLE_DISK_FOUND_MESSAGE);
					return false;
				}

				var path = Path.Combine(driveInfo.Name, _targetPath);
				if (!Directory.Exists(path))
				{
					_logger.LogInfo($"{NO_UPDATE_DIRECTORY_FOUND_MESSAGE} (path: {path})");
					return false;
				}

				if (!TryGetVersionFromJson(path, out version))
				{
					return false;
				}

				_sourcePath = path;
				return true;
			}
		}

		private bool TryGetVersionFromJson(string updatePath, out string version)
		{
			// Please make sure to keep backward compatibility of the package.json file with older version of the software
			var jsonPath = Path.Combine(updatePath, "package.json");
			// Returns false with a null version when package.json is absent; deserializer
			// exceptions propagate to the caller.
			if (!File.Exists(jsonPath))
			{
				_logger.LogInfo($"{NO_PACKAGE_JSON_FOUND_MESSAGE} (path: {jsonPath})");
				version = null;
				return false;
			}

			var packageInfo = _jsonDeserializerPackageInfo.Deserialize(jsonPath);
			version = packageInfo.Version;
			_logger.LogInfo($"{FOUND_UPDATE_FOLDER_MESSAGE} (path: {updatePath}, version: {version})");
			return true;
		}

		/// <summary>
		/// The task deletes any stale local folder, copies the source tree while logging each
		/// created directory and copied file, then exports the support package. It returns true
		/// only if all of this finishes without an exception.
		/// </summary>
		private void StartNewUpdatePreparingTask(out string failureMessage)
		{
			var updateFailureMessage = string.Empty;
			_task = Task.Run(async () =>
			{
				// operation result value (true if update can begin, false if operation was cancelled or failed)
				bool result;

				var token = _cancellationTokenSource.Token;
				try
				{
					if (Directory.Exists(_targetPath))
					{
						Directory.Delete(_targetPath, true);
						_logger.LogInfo($"{DELETED_DIRECTORY_MESSAGE} {_targetPath}");
					}

					_fileSystemUtility.CopyDirectory(sourcePath: _sourcePath, destinationPath: _targetPath, (tgt, isDirectory) =>
					{
						lock (_sync)
						{
							if (isDirectory)
							{
								_progressLog.Add(new UpdateLog(UpdateLogType.Info, $"{CREATED_DIRECTORY_MESSAGE} {tgt}"));
							}
							else
							{
								_progressLog.Add(new UpdateLog(UpdateLogType.Info, $"{COPIED_FILE_TO_MESSAGE} {tgt}"));
								// Only files are counted; for example, a source with 10 files has
								// a total of 11, reaches 10 after the copy and 11 after the
								// export.
								_filesCopied++;
							}
						}
					}, 
					            token);
					await ExportSupportPackage();
					_filesCopied++;
					result = true;
				}
				catch (OperationCanceledException)
				{
					_isCancelled = true;
					result = false;
					updateFailureMessage = CANCELLED_BY_THE_USER_MESSAGE;
					lock(_sync)
					{
						_progressLog.Add(new UpdateLog(UpdateLogType.Info, CANCELLED_BY_THE_USER_MESSAGE));
					}
					_logger.LogWarn(CANCELLED_BY_THE_USER_MESSAGE);
				}
				catch (IOException ioException)
				{
					result = false;
					// Unlike the other failures, this branch neither sets _isFaulted nor deletes
					// the partial local folder.
					if (ioException.DiskFull())
					{
						lock (_sync)
						{
							_progressLog.Add(new UpdateLog(UpdateLogType.Error, ServiceResponseCode.InsufficientDiskSpace.ToString()));
							_logger.LogException(ServiceResponseCode.InsufficientDiskSpace.GetDescription(), ioException);
						}
						updateFailureMessage = NOT_ENOUGH_DISK_SPACE_FAILURE_MESSAGE;
					}
					else
					{
						HandlePreparingUpdateException(ioException);
						_logger.LogError(IO_EXCEPTION_HAS_OCCURRED_FAILURE_MESSAGE);
						updateFailureMessage = IO_EXCEPTION_HAS_OCCURRED_FAILURE_MESSAGE;
					}
				}
				catch (Exception e)
				{
					result = false;
					HandlePreparingUpdateException(e);
					_logger.LogError(UNKNOWN_EXCEPTION_OCCURRED_FAILURE_MESSAGE);
					updateFailureMessage = UNKNOWN_EXCEPTION_OCCURRED_FAILURE_MESSAGE;
				}
				finally
				{
					lock (_sync)
					{
						// Completed is true on every end except cancellation, failures included,
						// so status readers check IsFaulted together with IsCompleted. Clearing
						// the source allows a new scan and start.
						_isCompleted = !_cancellationTokenSource.IsCancellationRequested;
						_cancellationTokenSource.Dispose();
						_cancellationTokenSource = null;
					}
				}
				return result;
			}, 
			_cancellationTokenSource.Token);

			failureMessage = updateFailureMessage;
		}

		/// <summary>
		/// Counts every file under the source path recursively. Any failure other than cancellation
		/// is logged, marks the preparation completed and faulted, and is rethrown to
		/// TryStartPreparingUpdate.
		/// </summary>
		private void TryCalculateTotalAmountOfFilesFromUpdateFolder()
		{
			var files = Enumerable.Empty<string>();
			try
			{
				files = Directory.GetFiles(_sourcePath, "*.*", SearchOption.AllDirectories);
			}
			catch (OperationCanceledException)
			{
				_isCancelled = true;
			}
			catch (Exception e)
			{
				_isCompleted = true;
				_isFaulted = true;
				lock (_sync)
				{
					_progressLog.Add(new UpdateLog(UpdateLogType.Error, ServiceResponseCode.Failure.ToString()));
					_logger.LogException(IO_EXCEPTION_HAS_OCCURRED_FAILURE_MESSAGE, e);
				}

				throw;
			}

			// If cancellation is caught above, the empty sequence gives a total of 1.
			_totalFiles = files.Count() + 1; // +1 for "SupportPackage.zip". It must be done after the copying of update files is complete.
		}

		#endregion
	}
}
