/*
 * Clears faults on the instrument's modules and drawer slots along two paths and reports each
 * stage through the progress notifier. ClearAllModulesErrorsWithoutRestart clears and homes
 * faulted modules, homes drawers, returns plates to storage and rescans barcodes, and stops at the
 * first failing stage. ClearAllModulesErrors only calls ClearFault on each faulted module and then
 * publishes an instrument-rebooting event. Both paths return early when nothing is faulted or when
 * the memory-cache flag "CLEARING_ERRORS_IN_PROGRESS" is already true. Otherwise they set the flag
 * for the duration of the work and reset it in a finally block. A module counts as faulted when
 * IsFaulted is true or its TemporaryError is not Ok, and a slot counts as faulted when its Status
 * or TemporaryError is not Ok.
 */
using Flash.Common.ServiceResponse;
using Flash.DataModel;
using Flash.DataModel.EventArguments;
using Flash.DataModel.Modules;
using Flash.DataModel.Tasks;
using Flash.Features.Business.Maintenance.ErrorClearing.Abstractions;
using Flash.Features.Business.Maintenance.ErrorClearing.Abstractions.Dto;
using Flash.Features.Business.Maintenance.ErrorClearing.Abstractions.Dto.Enums;
using Flash.Features.Business.Maintenance.Servicing.Core;
using Flash.Features.Business.PlateProcessing.Operator.Operator.State;
using Flash.Features.LowLevel.ApplicationLifecycle.Core.Interfaces;
using Flash.Features.LowLevel.Logging.Abstractions;
using Flash.Module.Drawer;
using Flash.Module.Drawer.Interfaces;
using Flash.Module.Hand;
using Flash.Module.Thermocycler;
using Flash.Storages.PlateStore.Abstractions;
using Microsoft.Extensions.Caching.Memory;
using Polly;
using Talbetra.Flash.Common.Logger;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Infrastructure.Messaging.Abstractions.Deprecated;
using Redbus.Events;

namespace Flash.Features.Business.Maintenance.ErrorClearing.Core
{
	public class ErrorClearingRequestHandler : IErrorClearingRequestHandler
	{
		/// <summary>
		/// ShouldPerformRestart compares each module's ErrorCode against this list. One match is
		/// enough to make the no-restart path refuse to clear anything.
		/// </summary>
		private readonly IList<ServiceResponseCode> _errorsToPerformReinitialization = new List<ServiceResponseCode>
		{
			ServiceResponseCode.BlockageScanner,
			ServiceResponseCode.TemperatureControllerFailure,
			ServiceResponseCode.EncoderSlipAtTopHome,
			ServiceResponseCode.SalCloseFailed,
			ServiceResponseCode.InvalidSlotIndex,
			ServiceResponseCode.TemperatureControllerNormal
		};

		private readonly ICSWLogger _logger;
		private readonly IErrorClearingProgressNotifier _errorClearingProgressNotifier;
		/// <summary>
		/// The hand module is left out of this list and handled separately. In
		/// ClearAllErrorsAndHome it is cleared before every module in the list.
		/// </summary>
		private readonly List<IModule> _availableModulesWithoutHand;
		private readonly IPlateReturn _plateReturn;
		private readonly Flash.Common.Services.HardwareInfo.Abstractions.IHardwareInfo _hardwareInfo;
		private readonly IErrorClearingService _errorClearingService;
		private readonly IServiceOperatorHelper _serviceOperatorHelper;
		private readonly IInstrumentRecovery _instrumentRecovery;
		private readonly IMemoryCache _memoryCache;
		private readonly IBarcodesTracker _barcodesTracker;
		private readonly ICommandsContainer _commandsContainer;
		
		public ErrorClearingRequestHandler(
			ICSWLogger cswLogger, IErrorClearingProgressNotifier errorClearingProgressNotifier,
			IPlateReturn plateReturn, Flash.Common.Services.HardwareInfo.Abstractions.IHardwareInfo hardwareInfo,
			IErrorClearingService errorClearingService,
			IServiceOperatorHelper serviceOperatorHelper,
			IInstrumentRecovery instrumentRecovery,
			IMemoryCache memoryCache, IBarcodesTracker barcodesTracker, ICommandsContainer commandsContainer)
		{
			_logger = cswLogger;
			_errorClearingProgressNotifier = errorClearingProgressNotifier;
			_plateReturn = plateReturn;
			_hardwareInfo = hardwareInfo;
			_errorClearingService = errorClearingService;
			_serviceOperatorHelper = serviceOperatorHelper;
			_instrumentRecovery = instrumentRecovery;
			_memoryCache = memoryCache;
			_barcodesTracker = barcodesTracker;
			_commandsContainer = commandsContainer;
			// The list order (primer roller, imager, barcode scanner, then thermocyclers, then
			// drawers) sets the order in which ClearAllErrorsAndHome clears modules. Null entries
			// are tolerated because ModuleCanBeFaulted rejects null.
			_availableModulesWithoutHand = new List<IModule>
			{
				_hardwareInfo.PrimerRollerModule,
				_hardwareInfo.ImagerModule,
				_hardwareInfo.BarcodeScannerModule
			};

			_availableModulesWithoutHand.AddRange(_hardwareInfo.ThermoCyclerModules);
			_availableModulesWithoutHand.AddRange(_hardwareInfo.DrawerModules);
		}

		/// <summary>
		///     Clears all errors on all faulted modules without performing an instrument restart
		///     if all faulted modules can perform it.
		/// </summary>
		/// <returns>Clearing errors result.</returns>
		public ErrorsClearingDto ClearAllModulesErrorsWithoutRestart()
		{
			// This runs on every call, including the early returns below.
			_commandsContainer.RemoveAllCommands();

			if (!HasAnyErrors())
			{
				_logger.LogInfo("Modules doesn't have any errors therefore error clearing won't be performed.");

				// Having no faults is reported with empty lists and a true flag, so the caller
				// sees success.
				return new ErrorsClearingDto(new List<ModuleError>(), new List<ModuleError>(), null, null, true);
			}

			// TryGetValue leaves the bool false when the key is absent, so the first call after
			// startup proceeds.
			_memoryCache.TryGetValue("CLEARING_ERRORS_IN_PROGRESS", out bool isErrorClearingInProgress);

			if (isErrorClearingInProgress)
			{
				_logger.LogInfo("Another clearing errors process is in progress.");

				return new ErrorsClearingDto(new List<ModuleError>(), new List<ModuleError>(), null, null, false);
			}

			// This check comes before the flag is set, so refusing here never leaves the flag set.
			// The second list receives every faulted module's name and code, the first list stays
			// empty and the flag is false.
			if (ShouldPerformRestart())
			{
				_logger.LogWarn("Modules require IfLib reinitialization. Instrument restart is required.");
				IEnumerable<IModule> modulesToBeRestarted = _hardwareInfo.AllModules.Where(m => m.IsFaulted);
				List<ModuleError> modulesToBeRestartedErrors = modulesToBeRestarted
					.Select(module => new ModuleError(module.Name, (int)module.ErrorCode))
					.ToList();

				return new ErrorsClearingDto(new List<ModuleError>(), modulesToBeRestartedErrors, null, null, false);
			}
			
			_logger.LogInfo("Error clearing for all modules triggered.");
			// From here the finally block below resets the flag on every exit, including the early
			// returns inside the try and any exceptions.
			_memoryCache.Set("CLEARING_ERRORS_IN_PROGRESS", true);

			ErrorsClearingDto result;

			try
			{
				result = ClearAllErrorsAndHome();

				if (result.ClearingSuccessful)
				{
					// Plate storing is announced only after every module cleared. A failed
					// clearing goes to the else branch instead.
					_errorClearingProgressNotifier.NotifyPlateStoringProgress(ErrorClearingState.StartedClearingErrors);
					_logger.LogInfo("Successfully cleared all errors. Returning plates to the drawer if needed.");

					try
					{
						// Drawers are homed before plates are returned, and faulted drawers are
						// skipped.
						HomeDrawersIfPossible();
						ServiceResponseCode plateReturnResponse = _plateReturn.ReturnPlatesToStorage();

						// Only Ok marks escaping as successful and lets scanning start. Any other
						// code fails the plate and barcode stages, sets all three flags false and
						// returns without scanning.
						switch (plateReturnResponse)
						{
							case ServiceResponseCode.Ok:
							{
								_errorClearingProgressNotifier.NotifyPlateStoringProgress(
									ErrorClearingState.FinishedClearingErrors);

								result = result with { EscapingPlatesSuccessful = true };

								break;
							}
							default:
							{
								switch (plateReturnResponse)
								{
									case ServiceResponseCode.OtherPlateHasBeenLeft:
									{
										// Only OtherPlateHasBeenLeft additionally faults the hand
										// with that code and marks the drawer as full.
										_hardwareInfo.HandModule.SetFault(plateReturnResponse);
										// `with` copies the list reference, so this adds to the
										// same uncleared list that ClearAllErrorsAndHome built and
										// that the returned result carries.
										result.ModulesWithUnclearedErrors.Add(new ModuleError(
											_hardwareInfo.HandModule.Name, (int)plateReturnResponse));
										_instrumentRecovery.SetDrawerIsFull();
										break;
									}
								}

								_logger.LogWarn($"Escaping plates failed with error code: {plateReturnResponse}");
								_errorClearingProgressNotifier.NotifyPlateStoringProgress(ErrorClearingState.Failed);
								_errorClearingProgressNotifier.NotifyBarcodeScanningProgress(ErrorClearingState.Failed);

								result = result with
								{
									ClearingSuccessful = false, EscapingPlatesSuccessful = false,
									ScanningBarcodesSuccessful = false
								};
								return result;
							}
						}
					}
					catch (Exception e)
					{
						// An exception from homing, plate return or the fault handling above ends
						// the same way as a non-Ok code, but the hand is not faulted and the
						// drawer is not marked full.
						_logger.LogException("Cannot perform escape plate action", e);
						_errorClearingProgressNotifier.NotifyPlateStoringProgress(ErrorClearingState.Failed);
						_errorClearingProgressNotifier.NotifyBarcodeScanningProgress(ErrorClearingState.Failed);

						result = result with
						{
							ClearingSuccessful = false, EscapingPlatesSuccessful = false,
							ScanningBarcodesSuccessful = false
						};
						
						return result;
					}

					// Reached only when plate return answered Ok.
					_errorClearingProgressNotifier.NotifyBarcodeScanningProgress(ErrorClearingState.StartedClearingErrors);

					_logger.LogInfo("Scanning plate barcodes.");

					try
					{
						// Drawer sensors are read in the after-sequence context and slots are
						// recognized before the barcode scan. This mirrors the before-sequence
						// read done while homing drawers.
						PerformPlateRecognitionInSlots();

						// The out value is discarded. afterErrorClearing tells the helper this
						// scan follows error clearing.
						ServiceResponseCode scanPlatesResponse =
							_serviceOperatorHelper.ScanAll(out _, afterErrorClearing: true);

						switch (scanPlatesResponse)
						{
							case ServiceResponseCode.Ok:
							{
								_errorClearingProgressNotifier.NotifyBarcodeScanningProgress(
									ErrorClearingState.FinishedClearingErrors);

								_logger.LogInfo("Resetting instrument recovery state.");
								// Recovery state is reset only after clearing, plate return and
								// scanning have all succeeded.
								_instrumentRecovery.ResetRecoveryStateData();

								result = result with { ScanningBarcodesSuccessful = true };

								break;
							}
							default:
							{
								_logger.LogWarn($"Scanning barcodes failed with error code: {scanPlatesResponse}");
								_errorClearingProgressNotifier.NotifyBarcodeScanningProgress(ErrorClearingState.Failed);

								// A scan failure leaves EscapingPlatesSuccessful true, because
								// plates were already returned.
								result = result with { ClearingSuccessful = false, ScanningBarcodesSuccessful = false };
								return result;
							}
						}
					}
					catch (Exception e)
					{
						_logger.LogException("Cannot perform scan barcodes action", e);
						_errorClearingProgressNotifier.NotifyBarcodeScanningProgress(ErrorClearingState.Failed);

						result = result with { ClearingSuccessful = false, ScanningBarcodesSuccessful = false };
						return result;
					}
				}
				else
				{
					// Module clearing failed, so plate return and scanning are not attempted but
					// are still reported as failed. ClearingSuccessful is already false from
					// ClearAllErrorsAndHome.
					_errorClearingProgressNotifier.NotifyBarcodeScanningProgress(ErrorClearingState.Failed);
					_errorClearingProgressNotifier.NotifyPlateStoringProgress(ErrorClearingState.Failed);

					result = result with { EscapingPlatesSuccessful = false, ScanningBarcodesSuccessful = false };
				}
			}
			finally
			{
				_memoryCache.Set("CLEARING_ERRORS_IN_PROGRESS", false);
			}

			return result;
		}


		/// <inheritdoc />
		public ErrorsClearingDto ClearAllModulesErrors()
		{
			// Starts empty so the catch blocks have something to return. If
			// ClearAllErrorsWithoutHoming throws, it stays empty. If only Publish throws, it holds
			// the already cleared errors.
			IList<ModuleError> unclearedModuleErrors = new List<ModuleError>();

			if (!HasAnyErrors())
			{
				_logger.LogInfo("Modules doesn't have any errors therefore error clearing won't be performed.");

				return new ErrorsClearingDto(new List<ModuleError>(), new List<ModuleError>(), null, null, true);
			}

			_memoryCache.TryGetValue("CLEARING_ERRORS_IN_PROGRESS", out bool isErrorClearingInProgress);

			if (isErrorClearingInProgress)
			{
				_logger.LogInfo("Another clearing errors process is in progress.");

				return new ErrorsClearingDto(new List<ModuleError>(), new List<ModuleError>(), null, null, false);
			}

			// Unlike the no-restart path, this path does not consult ShouldPerformRestart. It
			// clears every faulted module regardless of error code.
			try
			{
				_memoryCache.Set("CLEARING_ERRORS_IN_PROGRESS", true);
				// Despite the variable name, the list holds the errors of modules on which
				// ClearFault was called. It is returned as the first list together with a true
				// flag.
				unclearedModuleErrors = ClearAllErrorsWithoutHoming();
				// The rebooting event goes through the shared Redbus singleton and is published
				// only after every ClearFault call returned.
				Flash.Infrastructure.Messaging.Abstractions.Deprecated.RedbusMessageBus.Instance.EventBus.Publish(new PayloadEvent<InstrumentIsRebootingEventArgs>(new InstrumentIsRebootingEventArgs(true)));
			}
			catch (InvalidOperationException ex)
			{
				// ClearAllErrorsWithoutHoming wraps any failure in InvalidOperationException, and
				// both catch blocks log, notify the client and return a false flag in the same
				// way.
				_logger.LogError(ex.Message, ex);
				_errorClearingProgressNotifier.NotifyErrorClearingWithRestartException();

				return new ErrorsClearingDto(unclearedModuleErrors, new List<ModuleError>(), null, null, false);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex.Message, ex);
				_errorClearingProgressNotifier.NotifyErrorClearingWithRestartException();

				return new ErrorsClearingDto(unclearedModuleErrors, new List<ModuleError>(), null, null, false);
			}
			finally
			{
				_memoryCache.Set("CLEARING_ERRORS_IN_PROGRESS", false);
			}

			return new ErrorsClearingDto(unclearedModuleErrors, new List<ModuleError>(), null, null, true);
		}

		/// <summary>
		///     Check if all faulted modules can be cleared without restart instrument.
		/// </summary>
		public bool CanBeClearedWithoutRestart()
		{
			// The result depends only on error codes in the reinitialization list, not on
			// IsFaulted. With no faults at all it returns true.
			bool shouldRestartToClear = ShouldPerformRestart();
			return !shouldRestartToClear;
		}

		/// <summary>
		///     Clears thermocycler calibration errors.
		/// </summary>
		/// <param name="thermocyclerModule">The thermocycler module to clear errors on.</param>
		/// <param name="waitTimeInSeconds">Time in seconds before next retry attempt.</param>
		/// <returns>Ok if operation was successful; otherwise - ClearThermocyclerCalibrationErrorFailed.</returns>
		public ServiceResponseCode ClearThermocyclerCalibrationErrors(ITCModule thermocyclerModule,
			int waitTimeInSeconds = 10)
		{
			IHandModule handModule = _hardwareInfo.HandModule;
			// A false result counts as failure and is retried once after waitTimeInSeconds, so
			// each module gets at most two calls. With the default of 10, a failing module adds
			// about 10 seconds. Exceptions are not handled by this policy.
			var policy = Policy.HandleResult<bool>(result => !result)
				.WaitAndRetry(1, _ =>
				{
					_logger.LogWarn("Retry attempt for clearing " + thermocyclerModule.Name + " calibration errors.");
					return TimeSpan.FromSeconds(waitTimeInSeconds);
				});

			var tcClearingResult = policy.Execute(() =>
				_errorClearingService.ClearErrorsAndHome(thermocyclerModule));
			// The hand is cleared and homed even when the thermocycler failed, because both calls
			// always run.
			var handClearingResult = policy.Execute(() =>
				_errorClearingService.ClearErrorsAndHome(handModule));

			// Either module still failing after its retry notifies the client that a restart is
			// needed and returns the failure code.
			if (!tcClearingResult || !handClearingResult)
			{
				_errorClearingProgressNotifier.NotifyErrorClearingWithRestartException();

				return ServiceResponseCode.ClearThermocyclerCalibrationErrorFailed;
			}

			return ServiceResponseCode.Ok;
		}

		/// <summary>
		///     Checks if an instrument has any faulted modules.
		/// </summary>
		/// <returns>True if has any errors; otherwise - false.</returns>
		private bool HasAnyErrors()
		{
			// The hand is checked separately because the list excludes it.
			bool hasAnyModuleErrors = _availableModulesWithoutHand.Any(ModuleCanBeFaulted)
			                          || ModuleCanBeFaulted(_hardwareInfo.HandModule);

			bool anySlotHasErrors = false;

			// Slots are checked on every drawer, faulted or not, and the loop stops at the first
			// drawer with a faulted slot.
			foreach (IDrawerModule drawerModule in _hardwareInfo.DrawerModules)
			{
				if (drawerModule.Slots.Any(SlotCanBeFaulted))
				{
					anySlotHasErrors = true;
					break;
				}
			}

			return hasAnyModuleErrors || anySlotHasErrors;
		}

		/// <summary>
		///     Checks if instrument must be restarted to clear errors.
		/// </summary>
		/// <returns>True if must be restarted; otherwise - false.</returns>
		private bool ShouldPerformRestart()
		{
			foreach (IModule module in _hardwareInfo.AllModules)
			{
				// Matching uses ErrorCode alone, so a module whose IsFaulted is false but whose
				// ErrorCode is in the list still forces a restart.
				if (_errorsToPerformReinitialization.Any(e => e == module.ErrorCode))
				{
					return true;
				}
			}

			return false;
		}

	    /// <summary>
		///     Clears error on module with errors associated with module.
		/// </summary>
		/// <param name="module">Module to clear errors for.</param>
		/// <param name="retryAttempts">Retry attempt number (default is 1).</param>
		/// <returns>True if errors were cleared; otherwise - false.</returns>
		private bool ClearModuleErrorsAndHomeWithRetry(IModule module, int retryAttempts = 1)
		{
			// HandleResult(false) with Retry(retryAttempts) calls ClearErrorsAndHome up to
			// retryAttempts + 1 times (2 by default) with no delay. Exceptions propagate to the
			// caller.
			var policy =
				Policy.HandleResult<bool>(false).Retry(retryAttempts);
			return policy.Execute(() => _errorClearingService.ClearErrorsAndHome(module));
		}

		/// <summary>
		///     Clears all errors and does home on all modules.
		/// </summary>
		/// <returns>Clearing errors result.</returns>
		private ErrorsClearingDto ClearAllErrorsAndHome()
		{
			// Tracked barcodes are dropped before any module is touched. The later ScanAll in the
			// no-restart path reads them again.
			_barcodesTracker.ClearAll();
			var clearedErrors = new List<ModuleError>();
			var unclearedErrors = new List<ModuleError>();

			_errorClearingProgressNotifier.NotifyErrorClearingStart(_hardwareInfo);

			#region Hand

			IHandModule handModule = _hardwareInfo.HandModule;

			if (ModuleCanBeFaulted(handModule))
			{
				ClearModuleErrorAndNotify(handModule, clearedErrors, unclearedErrors);
			}

			#endregion

			// This covers faulted modules from the list plus every non-faulted drawer that has a
			// faulted slot.
			foreach (IModule module in GetModulesWithErrors(_availableModulesWithoutHand))
			{
				ClearModuleErrorAndNotify(module, clearedErrors, unclearedErrors);
			}

			// Success is judged by IsFaulted on every module after the attempts, not by the
			// uncleared list. A module left with only a TemporaryError does not fail the result.
			bool clearingFailed = _hardwareInfo.AllModules.Any(m => m.IsFaulted);

			return new ErrorsClearingDto(clearedErrors, unclearedErrors, null, null, !clearingFailed);
		}

		/// <summary>
		///     Does home for modules, that are not faulted.
		/// </summary>
		private void HomeDrawersIfPossible()
		{
			foreach (IDrawerModule drawerModule in _hardwareInfo.DrawerModules)
			{
				if (!drawerModule.IsFaulted)
				{
					drawerModule.Home();
					// Each homed drawer has its ToF sensors read in the before-sequence context
					// straight away.
					drawerModule.ReadCurrentToFSensorsValues(DrawerSensorContext.ScannedBeforeSequence, true, false);
				}
			}
		}

		/// <summary>
		///     Does plate recognition for all slots of all available drawers.
		/// </summary>
		private void PerformPlateRecognitionInSlots()
		{
			foreach (IDrawerModule drawerModule in _hardwareInfo.DrawerModules)
			{
				drawerModule.ReadCurrentToFSensorsValues(DrawerSensorContext.ScannedAfterSequence, false, false);
				drawerModule.PerformPlateRecognitionInSlots(false);
			}
		}

		/// <summary>
		///     Clears module errors and notifies the client of the progress.
		/// </summary>
		/// <param name="module">Module to clear errors for.</param>
		/// <param name="clearedErrors">Reference to the list of cleared errors.</param>
		/// <param name="unclearedErrors">Reference to the list of non-cleared errors.</param>
		private void ClearModuleErrorAndNotify(IModule module, List<ModuleError> clearedErrors,
			List<ModuleError> unclearedErrors)
		{
			_logger.LogInfo($"Attempting to clear error {module.ErrorCode} on {module.Name}.");
			_errorClearingProgressNotifier.NotifyErrorClearingProgress(module,
				ErrorClearingState.StartedClearingErrors);

			// Slot errors are captured before clearing, so on success the pre-clear slot errors
			// are recorded as cleared.
			IList<ModuleError> slotsErrors = GetSlotsErrors(module);

			// The code is captured before clearing. A code of 0, for example from a drawer with
			// only slot faults, is not added to either list.
			var moduleError = new ModuleError(module.Name, (int)module.ErrorCode);

			if (ClearModuleErrorsAndHomeWithRetry(module))
			{
				clearedErrors.AddRange(slotsErrors);

				if (moduleError.ErrorCode != 0)
				{
					clearedErrors.Add(moduleError);
				}

				_logger.LogInfo($"Successfully cleared error {moduleError.ErrorCode} on {moduleError.ModuleName}.");
				_errorClearingProgressNotifier.NotifyErrorClearingProgress(module,
					ErrorClearingState.FinishedClearingErrors);
			}
			else
			{
				// Rebuilt after the failed attempt, so the uncleared list records the code the
				// module holds now, which may differ from the one logged above.
				moduleError = new ModuleError(module.Name, (int)module.ErrorCode);

				if (moduleError.ErrorCode != 0)
				{
					unclearedErrors.Add(moduleError);
				}

				// Recheck what slots errors were added to the faulted module
				slotsErrors = GetSlotsErrors(module);
				unclearedErrors.AddRange(slotsErrors);

				_logger.LogError($"Failed to clear error {moduleError.ErrorCode} on {moduleError.ModuleName}.");
				_errorClearingProgressNotifier.NotifyErrorClearingProgress(module,
					ErrorClearingState.Failed);
			}
		}

		/// <summary>
		///     Gets list of errors for slots of a drawer module.
		/// </summary>
		/// <param name="module">Module that's possibly a drawer module.</param>
		private IList<ModuleError> GetSlotsErrors(IModule module)
		{
			var slotErrors = new List<ModuleError>();

			// Non-drawer modules yield an empty list. Each drawer slot whose Status is not Ok
			// yields one entry under the drawer's name. A slot's TemporaryError is not reported
			// here.
			if (module is IDrawerModule drawerModule)
			{
				slotErrors.AddRange(
					drawerModule.Slots
						.Where(s => s.Status != ServiceResponseCode.Ok)
						.Select(s => new ModuleError(drawerModule.Name, (int)s.Status)));
			}

			return slotErrors;
		}

		private IList<IModule> GetModulesWithErrors(IReadOnlyList<IModule> modules)
		{
			// Example: with an idle imager and a healthy drawer whose slot 3 has a non-Ok Status,
			// the imager is filtered out and the drawer is appended by the loop below. Only
			// drawers that are not IsFaulted are appended there.
			List<IModule> modulesWithErrors = modules.Where(ModuleCanBeFaulted).ToList();
				
			var drawerModules = _hardwareInfo.DrawerModules.Where(d => !d.IsFaulted).ToList();
			foreach (var drawerModule in drawerModules)
			{
				if (drawerModule.Slots.Any(SlotCanBeFaulted))
				{
					modulesWithErrors.Add(drawerModule);
				}
			}

			return modulesWithErrors;
		}

		/// <summary>
		///     Tries to clear errors for all available modules, without performing home on module.
		/// </summary>
		/// <returns>The list of module errors that were cleared.</returns>
		/// <exception cref="InvalidOperationException">This operation triggers instrument restart.</exception>
		private IList<ModuleError> ClearAllErrorsWithoutHoming()
		{
			// Any exception, including ones thrown by the notifier, is rethrown as
			// InvalidOperationException carrying the power-off message and the original as inner
			// exception.
			try

			{
				IList<IModule> modulesWithErrors = GetModulesWithErrors(_hardwareInfo.AllModules);

				IList<ModuleError> clearingResult = new List<ModuleError>();

				_errorClearingProgressNotifier.NotifyErrorClearingStart(_hardwareInfo);

				foreach (IModule module in modulesWithErrors)
				{
					_errorClearingProgressNotifier.NotifyErrorClearingProgress(module,
						ErrorClearingState.StartedClearingErrors);

					var moduleError = new ModuleError(module.Name, (int)module.ErrorCode);

					_logger.LogInfo($"Attempting to clear error {moduleError.ErrorCode} on {moduleError.ModuleName}.");

					// Only ClearFault is called here, with no homing and no result check. Every
					// module reaching this line is added to the result as cleared.
					module.ClearFault();

					clearingResult.Add(moduleError);

					_errorClearingProgressNotifier.NotifyErrorClearingProgress(module,
						ErrorClearingState.FinishedClearingErrors);
				}

				return clearingResult;
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"Firmware initialization failed. Instrument power off required.", ex);
			}
		}

		private bool ModuleCanBeFaulted(IModule module)
		{
			// True for a non-null module with IsFaulted true or a non-Ok TemporaryError. A module
			// with IsFaulted false and TemporaryError Ok returns false.
			return module is not null and not {IsFaulted: false, TemporaryError: ServiceResponseCode.Ok};
		}

		private bool SlotCanBeFaulted(IDrawerSlot slot)
		{
			// True for a non-null slot whose Status or TemporaryError is not Ok. Both must be Ok
			// for the slot to count as healthy.
			return slot is not null and not {Status: ServiceResponseCode.Ok, TemporaryError: ServiceResponseCode.Ok};
		}
	}
}
