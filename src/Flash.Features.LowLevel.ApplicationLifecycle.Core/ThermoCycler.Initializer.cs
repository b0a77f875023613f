/*
 * Initializes the thermocycler modules taken from hardware info, one call per cycler, so the
 * caller can run several cyclers in parallel. Each call logs the cycler's pre-init state and
 * initializes it. It then re-reads that cycler's latching error from cached settings, keyed by
 * cycler name. A non-success code faults the cycler and skips homing; otherwise the cycler is
 * homed. SetInitializationError faults all cyclers together.
 */
using Flash.Features.LowLevel.ApplicationLifecycle.Core.Interfaces;
using Flash.Module.Thermocycler;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Storages.Cache.Abstractions;
using Flash.Common.ServiceResponse;
using Flash.Storages.Cache.Abstractions.Extensions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.LowLevel.ApplicationLifecycle.Core;

public class ThermoCyclerInitializer : IThermoCyclerInitializer
{
	private readonly ICacheService _cacheService;
	private readonly ICSWLogger _logger;

	public ThermoCyclerInitializer(IHardwareInfo hardwareInfo, ICacheService cacheService, ICSWLogger logger)
	{
		_cacheService = cacheService;
		Modules = hardwareInfo.ThermoCyclerModules;
		_logger = logger;
	}

	public ITCModule[] Modules { get; }

	public void PerformInitialization(ITCModule cycler)
	{
		// Settings are looked up by cycler Name, and the first tuple item holds them; this read
		// only feeds the log line.
		var module = _cacheService.GetThermocyclerModuleSettings(cycler.Name).Item1;
		var latchingErrorResponseCode = (ServiceResponseCode)module.LatchingError;
		_logger.LogInfo(
			$"Start initializing ... {cycler.Name}, Id: {cycler.ID}, State before initialization - LatchingError: {latchingErrorResponseCode}, " +
			$"IsFaulted: {cycler.IsFaulted}, CurrentState: {cycler.CurrentState}.");

		cycler.Initialize();

		// Read again after Initialize, so the decision reflects the settings after initialization
		// and not the logged value.
		module = _cacheService.GetThermocyclerModuleSettings(cycler.Name).Item1;
		latchingErrorResponseCode = (ServiceResponseCode)module.LatchingError;
		if (latchingErrorResponseCode != ServiceResponseCode.Success)
		{
			_logger.LogInfo($"{cycler.Name}, Setting state to fault due to latching error.");
			cycler.SetFault(latchingErrorResponseCode);
		}
		else
		{
			cycler.Home();
			_logger.LogInfo($"End initializing ... {cycler.Name}, Id: {cycler.ID}");
		}
	}

	public void SetInitializationError()
	{
		// Every cycler gets the same lid error code; an empty Modules array leaves nothing
		// faulted.
		foreach (var mod in Modules)
		{
			mod.SetFault(ServiceResponseCode.ErrorInitializationTCLid);
		}
	}
}
