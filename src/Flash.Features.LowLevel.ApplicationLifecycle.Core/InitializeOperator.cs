/*
 * Starts the instrument by bringing up the low-level driver, saving firmware info, and updating
 * firmware unless the interface is DirectElectricalInterface. It then initializes the modules in
 * two parallel batches and merges the outcomes into one response code that keeps the first
 * non-success seen, first from task results and then from each module's ErrorCode. After logging
 * power-on diagnostics it asks the hand initializer to return abandoned plates and records any
 * failure in RecoveryStateData, which ResetRecoveryStateData and SetDrawerIsFull also change. It
 * returns early on driver failure, which faults the hand, drawer, primer roller, thermocycler and
 * imager modules, and on a failed firmware update.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Flash.DataModel.Modules;
using Flash.DataModel.Service;
using Flash.Common.Configuration;
using Flash.Common.ServiceResponse;
using Flash.Operator.FirmwareCompatibility;
using Flash.Storages.Cache.Abstractions;
using Flash.Module.Drawer;
using Flash.Module.Hand;
using Flash.Module.Imager;
using Flash.Module.PrimerRoller;
using Flash.Module.Thermocycler;
using Talbetra.Flash.Common.Logger;
using Flash.Features.LowLevel.ApplicationLifecycle.Core.Interfaces;
using Talbetra.Flash.Driver;
using Flash.Storages.Cache.Abstractions.Extensions;

namespace Flash.Features.LowLevel.ApplicationLifecycle.Core;

public sealed class InitializeOperator : IInitializeOperator
{
	private readonly IBarcodeScannerInitializer _barcodeScannerInitializer;
	private readonly ICacheService _cacheService;
	private readonly ICSWLogger _logger;
	private readonly IDrawerInitializer _drawerInitializer;
	private readonly IFirmwareUpdateInfoService _firmwareUpdateInfoService;
	private readonly IFirmwareUpdater _firmwareUpdater;
	private readonly IHandInitializer _handInitializer;
	private readonly IImagerInitializer _imagerInitializer;
	private readonly IInstrumentFunctionLifecycleService _ifLibLifecycleService;
	private readonly IPrimerRollerInitializer _primerRollerInitializer;
	private readonly IThermoCyclerInitializer _thermoCyclerInitializer;
	/// <summary>
	/// Created once per instance and never replaced; only its flags change, so a caller holding
	/// this reference sees later updates.
	/// </summary>
	public RecoveryStateData RecoveryStateData { get; } = new();

	public InitializeOperator(
		IInstrumentFunctionLifecycleService instrumentFunctionLifecycleService,
		IFirmwareUpdater firmwareUpdater,
		ICSWLogger logger,
		IHandInitializer handInitializer,
		IDrawerInitializer drawerInitializer,
		IThermoCyclerInitializer thermoCyclerInitializer,
		IImagerInitializer imagerInitializer,
		IPrimerRollerInitializer primerRollerInitializer,
		IBarcodeScannerInitializer barcodeScannerInitializer,
		ICacheService cacheService,
		IFirmwareUpdateInfoService firmwareUpdateInfoService)
	{
		_ifLibLifecycleService = instrumentFunctionLifecycleService;
		_firmwareUpdater = firmwareUpdater;
		_logger = logger;
		_drawerInitializer = drawerInitializer;
		_handInitializer = handInitializer;
		_thermoCyclerInitializer = thermoCyclerInitializer;
		_imagerInitializer = imagerInitializer;
		_primerRollerInitializer = primerRollerInitializer;
		_barcodeScannerInitializer = barcodeScannerInitializer;
		_firmwareUpdateInfoService = firmwareUpdateInfoService;
		_cacheService = cacheService;
	}

	/// <summary>
	/// This method resets RecoveryStateData
	/// </summary>
	public void ResetRecoveryStateData()
	{
		// Clears both flags; RecoveryFailed is set by a driver failure or a failed plate return,
		// and DrawerOccupied by SetDrawerIsFull.
		RecoveryStateData.RecoveryFailed = false;
		RecoveryStateData.DrawerOccupied = false;
	}

	/// <summary>
	/// This method sets DrawerOccupied to true
	/// </summary>
	public void SetDrawerIsFull()
	{
		// Initialize calls this when plate return reports ErrorAlpacaDrawerFullPlateAbandoned;
		// RecoveryFailed is left as it is.
		RecoveryStateData.DrawerOccupied = true;
	}

	/// <summary>
	/// This method initializes ifLib and all needed Modules
	/// </summary>
	/// <returns>
	/// InitializeOperatorResult
	/// </returns>
	public async Task<InitializeOperatorResult> Initialize()
	{
		_logger.LogInfo("Modules initialize start");

		// The driver must come up first; if it fails, no firmware work and no module
		// initialization is attempted.
		var isIfLibInitialized = _ifLibLifecycleService.Initialize();
		// Stays 0 when the driver fails and when the firmware step is skipped.
		var updatedDevicesCount = 0;

		if (isIfLibInitialized == false)
		{
			// Also sets RecoveryFailed, so callers see recovery as failed even though no plate
			// return ran.
			SetInitializationErrorsOnModules();

			return new InitializeOperatorResult(ServiceResponseCode.ErrorInitializationLowLevelDriver, updatedDevicesCount);
		}

		_logger.LogInfo("SaveFirmwareInfoOnDevicesForFirmwareUpdateOrDowngrade have started");
		// Runs even when the firmware update below is skipped.
		await _firmwareUpdateInfoService.SaveFirmwareInfoOnDevicesForFirmwareUpdateOrDowngrade();
		_logger.LogInfo("SaveFirmwareInfoOnDevicesForFirmwareUpdateOrDowngrade have ended");

		// Skip firmware update if DI is selected as interface for instrument
		if (_cacheService.GetInstrumentSettingsJson().InstrumentInterface != Common.Configuration.InstrumentSettings.InstrumentInterfaceType.DirectElectricalInterface)
		{
			_logger.LogInfo("FW compatibility check start");
			var firmwareUpdateResult = await _firmwareUpdater.UpdateFirmwareIfNecessary();
			updatedDevicesCount = firmwareUpdateResult.NumberOfUpdatedDevices;
			_logger.LogInfo($"{updatedDevicesCount} devices has been updated. UpdateFirmwareIfNecessary returned {firmwareUpdateResult.Response}.");

			// A failed update ends initialization with the update's own code and the count of
			// devices already updated; no module is initialized or faulted on this path.
			if (firmwareUpdateResult.Response != ServiceResponseCode.Success)
			{
				return new InitializeOperatorResult(firmwareUpdateResult.Response, updatedDevicesCount);
			}
		}

		// The barcode scanner and hand tasks must all finish before the imager, primer roller,
		// drawer and thermocycler tasks start; Task.WaitAll blocks until every task in the batch
		// ends.
		var firstBatch = PrepareAndRunFirstBatch();
		Task.WaitAll(firstBatch.ToArray());

		var secondBatch = PrepareAndRunSecondBatch();
		Task.WaitAll(secondBatch.ToArray());

		// Concat keeps first-batch order and then second-batch order, and this order decides which
		// error ChooseError keeps.
		var allInitializationTasks = firstBatch.Concat(secondBatch);

		var ret = ServiceResponseCode.Success;

		foreach (var task in allInitializationTasks)
		{
			// Example: ret starts at Success; if the barcode task returns Success and the hand
			// task returns code A, ret becomes A, and a later drawer code B leaves it at A. Every
			// task has already completed, so Result does not block.
			ret = ChooseError(ret, task.Result);
		}

		// The barcode scanner has no module here, so it counts only through its task result.
		var modules = new List<IModule> { _handInitializer.Module, _imagerInitializer.Module, _primerRollerInitializer.Module };
		modules.AddRange(_drawerInitializer.Modules);
		modules.AddRange(_thermoCyclerInitializer.Modules);

		var diagnostic = new StringBuilder();
		foreach (var module in modules)
		{
			try
			{
				diagnostic.AppendLine(module.GetDiagnostics());
				// Module codes are merged after the task codes, so a module's ErrorCode decides
				// ret only when every task returned Success.
				ret = ChooseError(ret, module.ErrorCode);
			}
			catch (Exception e)
			{
				// When GetDiagnostics throws, that module's ErrorCode is not merged and a
				// placeholder line goes into the diagnostics instead.
				_logger.LogException(e.Message, e);
				diagnostic.AppendLine($"DIAGNOSTIC ERR {module.Name}, an error is preventing to get diagnostics information from this module.");
			}
		}

		_logger.LogInfo($"Module Power-On Diagnostics: {diagnostic}");

		// Return whatever plates (if any) were abandoned back to storage
		var recoveryResult = _handInitializer.ReturnAbandonedPlatesToStorage();

		// Any non-success sets RecoveryFailed; only the two named cases also fault the hand
		// module, and only the drawer-full case sets DrawerOccupied.
		if (recoveryResult != ServiceResponseCode.Success)
		{
			RecoveryStateData.RecoveryFailed = true;
			switch (recoveryResult)
			{
				case ServiceResponseCode.ErrorAlpacaDrawerFullPlateAbandoned:
					_logger.LogError($"Recovery failed, drawer full ({(int)recoveryResult}){recoveryResult}");
					SetDrawerIsFull();
					_handInitializer.Module.SetFault(recoveryResult);
					break;

				case ServiceResponseCode.ErrorLocationUnavailable:
					_logger.LogError($"Recovery failed, all drawer faulted ({(int)recoveryResult}){recoveryResult}");
					_handInitializer.Module.SetFault(recoveryResult);
					break;

				default:
					_logger.LogError($"Recovery failed ({(int)recoveryResult}){recoveryResult}");
					break;
			}
		}

		// Not reached on either early return.
		_drawerInitializer.UpdateDrawerLight();
		// The logged result folds in recoveryResult, but the returned code is ret alone; a
		// plate-return failure shows only through RecoveryStateData and the hand fault.
		_logger.LogInfo($"Finished modules initialization, result: {ChooseError(ret, recoveryResult)}");

		return new InitializeOperatorResult(ret, updatedDevicesCount);
	}

	/// <summary>
	/// Used only when the driver fails to start; the barcode scanner initializer has no error
	/// setter and is left untouched.
	/// </summary>
	private void SetInitializationErrorsOnModules()
	{
		_handInitializer.SetInitializationError();
		_drawerInitializer.SetInitializationError();
		_primerRollerInitializer.SetInitializationError();
		_thermoCyclerInitializer.SetInitializationError();
		_imagerInitializer.SetInitializationError();

		RecoveryStateData.RecoveryFailed = true;
	}

	/// <summary>
	/// Returns c1 unless it is Success, so the first error sticks: (Success, X) gives X, and (X, Y)
	/// gives X.
	/// </summary>
	private static ServiceResponseCode ChooseError(ServiceResponseCode c1, ServiceResponseCode c2) => c1 == ServiceResponseCode.Success ? c2 : c1;

	/// <returns>responseCode.Success if all good, otherwise an error code</returns>
	private ServiceResponseCode PerformInitialize(Action action)
	{
		// Only ServiceResponseException is turned into a code. Any other exception faults the
		// task, and Task.WaitAll in Initialize rethrows it wrapped in an AggregateException.
		try
		{
			action();
		}
		catch (ServiceResponseException e)
		{
			_logger.LogException(e.Message, e);
			return e.ResponseCode;
		}

		return ServiceResponseCode.Success;
	}

	private List<Task<ServiceResponseCode>> PrepareAndRunFirstBatch()
	{
		// Task.Run starts each initializer at once on the thread pool, so the list comes back with
		// its tasks already running.
		var allInitializationTasks = new List<Task<ServiceResponseCode>>
			{
				Task.Run(() => PerformInitialize(() => _barcodeScannerInitializer.PerformInitialization())),
				Task.Run(() => PerformInitialize(() => _handInitializer.PerformInitialization()))
			};

		return allInitializationTasks;
	}

	private List<Task<ServiceResponseCode>> PrepareAndRunSecondBatch()
	{
		var allInitializationTasks = new List<Task<ServiceResponseCode>>
			{
				Task.Run(() => PerformInitialize(() => _imagerInitializer.PerformInitialization())),
				Task.Run(() => PerformInitialize(() => _primerRollerInitializer.PerformInitialization()))
			};

		// Each drawer and each cycler gets its own task. A foreach variable is fresh for every
		// iteration, so each lambda captures its own module.
		foreach (var drawer in _drawerInitializer.Modules)
		{
			allInitializationTasks.Add(Task.Run(() => PerformInitialize(() => _drawerInitializer.PerformInitialization(drawer))));
		}

		foreach (var cyclerModule in _thermoCyclerInitializer.Modules)
		{
			allInitializationTasks.Add(Task.Run(() => PerformInitialize(() => _thermoCyclerInitializer.PerformInitialization(cyclerModule))));
		}

		return allInitializationTasks;
	}
}
