/*
 * Saves and reads the suite connection settings, and switches simulation mode on or off according
 * to the submitted host. Save first checks the payload by building a SuiteConnectionSettings from
 * it. It then toggles simulation through the private helpers and hands the settings to
 * ISoftwareSuiteConfiguration to be persisted. Read returns the stored settings as a payload.
 * Settings errors are logged and rethrown as ServiceResponseException, while failures while
 * toggling simulation surface as ServiceException.
 */
using System;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Service;
using Flash.DataModel.Suite;
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;
using Flash.Features.LowLevel.Logging.Abstractions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.SuiteConnectionConfigurator.Core;

internal class SuiteConfigurationService : ISuiteConfigurationService
{
  private readonly ICSWLogger _logger;
  private readonly ISoftwareSuiteConfiguration _softwareSuiteConfiguration;

  public SuiteConfigurationService(ISoftwareSuiteConfiguration softwareSuiteConfiguration,
                                   ICSWLogger logger)
  {
    _softwareSuiteConfiguration = softwareSuiteConfiguration;
    _logger = logger;
  }

  public async Task<ServiceResponse> Save(SuiteConfiguration configuration)
  {
    try
    {
      // Built first, so a configuration rejected with SuiteConnectionSettingException throws
      // before the simulation flag is touched.
      var settings = new SuiteConnectionSettings(configuration);
      // Lowercasing makes the match case-insensitive, so "Simulation" or "SIMULATION" enables
      // simulation and any other host disables it.
      if (string.CompareOrdinal(configuration.Host.ToLower(), "simulation") == 0)
      {
        EnableSuiteSimulation();
      }
      else
      {
        DisableSuiteSimulation();
      }
      // Reached only after the simulation toggle succeeded; if the toggle throws, the URL is
      // neither replaced nor saved.
      _softwareSuiteConfiguration.ConnectionSetting = settings;
      _softwareSuiteConfiguration.Save();
      return new ServiceResponse(ServiceResponseCode.Success);
    }
    catch (SuiteConnectionSettingException e)
    {
      _logger.LogError("An error occurred while trying to save suite url", e);
      throw new ServiceResponseException(e.Message, e.ErrorCode);
    }
  }

  public SuiteConfiguration Read()
  {
    return _softwareSuiteConfiguration.ConnectionSetting.ToServicePayload();
  }

  private ServiceResponse DisableSuiteSimulation()
  {
    _logger.LogDebug("Calling.");

    // Skips the write when simulation is already off, so the settings are only rewritten on an
    // actual change.
    if (_softwareSuiteConfiguration.SimulationMode)
    {
      try
      {
        _softwareSuiteConfiguration.DisableSuiteSimulation();
        return new ServiceResponse<bool>(ServiceResponseCode.Success, true);
      }
      catch (Exception e)
      {
        var message = $"Generic exception {e.Message}";
        _logger.LogWarn(message);
        // Any failure is rethrown as InvalidSuiteConfiguration, and Save's handler does not catch
        // it because it only catches SuiteConnectionSettingException.
        throw new ServiceException(ServiceResponseCode.InvalidSuiteConfiguration, e.Message, true);
      }
    }

    return new ServiceResponse<bool>(ServiceResponseCode.Success, true);
  }

  private ServiceResponse EnableSuiteSimulation()
  {
    _logger.LogDebug("Calling.");

    if (!_softwareSuiteConfiguration.SimulationMode)
    {
      try
      {
        _softwareSuiteConfiguration.EnableSuiteSimulation();
        return new ServiceResponse<bool>(ServiceResponseCode.Success, true);
      }
      catch (Exception e)
      {
        var message = $"Generic exception {e.Message}";
        _logger.LogWarn(message);
        throw new ServiceException(ServiceResponseCode.InvalidSuiteConfiguration, e.Message, true);
      }
    }

    return new ServiceResponse<bool>(ServiceResponseCode.Success, true);
  }
}
