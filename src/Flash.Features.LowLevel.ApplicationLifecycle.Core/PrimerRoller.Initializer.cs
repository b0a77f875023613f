/*
 * Initializes the single primer roller module taken from hardware info. It logs the module's
 * pre-init state and calls Initialize, then checks the latching error stored in cached settings. A
 * non-success latching code faults the module and skips homing; otherwise the module is homed.
 * Exceptions from Initialize or Home pass to the caller, where InitializeOperator turns a
 * ServiceResponseException into a response code.
 */
using Flash.Features.LowLevel.ApplicationLifecycle.Core.Interfaces;
using Flash.Module.PrimerRoller;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Talbetra.Flash.Common.Logger;
using Flash.Storages.Cache.Abstractions;
using Flash.Common.ServiceResponse;
using Flash.Storages.Cache.Abstractions.Extensions;

namespace Flash.Features.LowLevel.ApplicationLifecycle.Core;

public class PrimerRollerInitializer : IPrimerRollerInitializer
{
	private readonly ICacheService _cacheService;

	private readonly ICSWLogger _logger;

	public PrimerRollerInitializer(IHardwareInfo hardwareInfo, ICSWLogger logger, ICacheService cacheService)
	{
		_cacheService = cacheService;
		Module = hardwareInfo.PrimerRollerModule;
		_logger = logger;
	}

	public IPrimerRollerModule Module { get; }

	public void PerformInitialization()
	{
		// This read only feeds the log line below; the stored integer is cast straight to a
		// response code.
		var module = _cacheService.GetPrimerRollerModuleSettings();
		var latchingErrorResponseCode = (ServiceResponseCode)module.LatchingError;
		_logger.LogInfo(
			$"Start initializing ... {Module.Name}, before initialization - LatchingError: {latchingErrorResponseCode}, " +
			$"IsFaulted: {Module.IsFaulted}, CurrentState: {Module.CurrentState}.");

		Module.Initialize();

		// Read again after Initialize, so the fault-or-home decision uses the settings as they are
		// after initialization and not the value logged above.
		module = _cacheService.GetPrimerRollerModuleSettings();
		latchingErrorResponseCode = (ServiceResponseCode)module.LatchingError;
		// A latched error faults the module instead of homing it, so a faulted roller is left
		// unhomed.
		if (latchingErrorResponseCode != ServiceResponseCode.Success)
		{
			_logger.LogInfo($"Setting state to fault due to latching error");
			Module.SetFault(latchingErrorResponseCode);
		}
		else
		{
			Module.Home();
			_logger.LogInfo($"End initializing ... {Module.Name}");
		}
	}

	public void SetInitializationError()
	{
		// Used when the driver fails to start; it applies a fixed code regardless of any latched
		// error.
		Module.SetFault(ServiceResponseCode.ErrorInitializationPrimerRotationalDevice);
	}
}
