/*
 * Initializes the imager module in the same way as the hand: log the state, call Initialize, then
 * read the cached latching error again. Unlike the hand, a latching error only faults the module
 * and returns without throwing, so Home is skipped but the caller continues.
 */
using Flash.Common.ServiceResponse;
using Flash.Features.LowLevel.ApplicationLifecycle.Core.Interfaces;
using Flash.Module.Imager;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Talbetra.Flash.Common.Logger;
using Flash.Common.Services.HardwareInfo.Abstractions;

namespace Flash.Features.LowLevel.ApplicationLifecycle.Core;

public class ImagerInitializer : IImagerInitializer
{
  private readonly ICacheService _cacheService;
  private readonly ICSWLogger _logger;

  public ImagerInitializer(IHardwareInfo hardwareInfo, ICSWLogger logger, ICacheService cacheService)
  {
    _cacheService = cacheService;
    Module = hardwareInfo.ImagerModule;
    _logger = logger;
  }

  public IImagerModule Module { get; }

  public void PerformInitialization()
  {
    var imagerModuleSettings = _cacheService.GetImagerModuleSettings();

    var latchingError = (ServiceResponseCode)imagerModuleSettings.LatchingError;
    _logger.LogInfo($"Start initializing ... {Module.Name}, State before initialization - LatchingError: {latchingError}, IsFaulted: {Module.IsFaulted}, CurrentState: {Module.CurrentState}.");
    Module.Initialize();
    // Reread after Initialize so that the check reflects the post-initialization value rather than
    // the one logged above.
    imagerModuleSettings = _cacheService.GetImagerModuleSettings();
    latchingError = (ServiceResponseCode)imagerModuleSettings.LatchingError;
    if (latchingError != ServiceResponseCode.Success)
    {
      _logger.LogInfo(Module.Name + ", Setting state to fault due to latching error");
      Module.SetFault(latchingError);
      // Returning here skips homing and leaves the module faulted with the latching code.
      return;
    }

    Module.Home();
    _logger.LogInfo("End initializing ... " + Module.Name);
  }

  public void SetInitializationError()
  {
    Module.SetFault(ServiceResponseCode.ImagerInitializeError);
  }
}
