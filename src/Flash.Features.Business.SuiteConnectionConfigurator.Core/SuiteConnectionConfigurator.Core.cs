/*
 * Holds the suite connection settings and exposes the software-suite options kept in the cached
 * application settings. The connection settings are fetched from the cache once, in the
 * constructor. They stay as a single instance that callers read and update in place. The option
 * properties instead read the cached application settings on every access, so they reflect the
 * latest cached values. Enabling or disabling simulation writes a modified copy of the application
 * settings to the cache and the config file, while Save persists the connection settings.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Flash.Common.Configuration;
using Flash.Common.ServiceResponse;
using Flash.Configuration;
using Flash.Configuration.Extensions;
using Flash.DataModel.Service;
using Flash.DataModel.Suite;
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;
using Flash.Features.LowLevel.Logging.Abstractions;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;

namespace Flash.Features.Business.SuiteConnectionConfigurator.Core;

public class SoftwareSuiteConfiguration : ISoftwareSuiteConfiguration
{
  private readonly ICacheService _cacheService;
  private readonly IConfigFileSaver _configFileSaver;
  private readonly SuiteConnectionSettings _connectionSettings;
  private readonly object _sync = new();

  public SoftwareSuiteConfiguration(ICacheService cacheService,
                                    IConfigFileSaver configFileSaver)
  {
    _configFileSaver = configFileSaver;
    _cacheService = cacheService;
    _connectionSettings = _cacheService.GetConfigCacheItem<SuiteConnectionSettings>(ConfigCacheKey.SuiteConnectionSettings);
  }

  public bool IgnoreLockApiFailure => _cacheService.GetApplicationSettingsConfigJson().SoftwareSuite.IgnoreLockApiFailure;

  public bool IgnoreRegisterInstrumentApiFailure => _cacheService.GetApplicationSettingsConfigJson().SoftwareSuite.IgnoreRegisterInstrumentApiFailure;

  public bool RemoteConnection => _cacheService.GetApplicationSettingsConfigJson().ControlSoftwareSettings.RemoteAccess;

  /// <summary>
  /// True if either the application setting or the connection settings report simulation, so
  /// clearing the application flag alone leaves this true while SimulateMode() still returns true.
  /// </summary>
  public bool SimulationMode => _cacheService.GetApplicationSettingsConfigJson().SoftwareSuite.Simulation || _connectionSettings.SimulateMode();

  public int ConnectionCheckLoggingIntervalInSeconds => _cacheService.GetApplicationSettingsConfigJson().SoftwareSuite.ConnectionCheckLoggingIntervalInSeconds;

  public int MaxEntries => _cacheService.GetApplicationSettingsConfigJson().SoftwareSuite.Synchronization.MaxEntries;

  public int PingPeriod => _cacheService.GetApplicationSettingsConfigJson().SoftwareSuite.Synchronization.PingPeriodBeforeRetry;

  public int SleepPeriod => _cacheService.GetApplicationSettingsConfigJson().SoftwareSuite.Synchronization.SleepPeriodBeforeRetry;

  public int ConnectionTimeout => _cacheService.GetApplicationSettingsConfigJson().SoftwareSuite.Synchronization.ConnectionTimeoutInSeconds;

  public string TimeFormat => _cacheService.GetApplicationSettingsConfigJson().SoftwareSuite.DateTimeStringFormat;
  public string Url => ConnectionSetting.Url;

  public SuiteConnectionSettings ConnectionSetting
  {
    get
    {
      lock (_sync)
      {
        return _connectionSettings;
      }
    }
    set
    {
      lock (_sync)
      {
        // Only the URL is copied into the instance held since construction, and any other field of
        // value is ignored. Every caller that took that instance from the getter sees the new URL.
        _connectionSettings.Url = value.Url;
      }
    }
  }

  public void DisableSuiteSimulation()
  {
    // The cached settings are cloned and the clone is stored back, so the cached object is
    // replaced rather than edited in place.
    var config = _cacheService.GetApplicationSettingsConfigJson().Clone<ApplicationSettingsConfigJson>();
    config!.SoftwareSuite.Simulation = false;
    _cacheService.SetConfigCacheItem(ConfigCacheKey.SoftwareSuiteSettings, config);
    _configFileSaver.Save(config, ConfigCacheKey.SoftwareSuiteSettings);
  }

  public void EnableSuiteSimulation()
  {
    var config = _cacheService.GetApplicationSettingsConfigJson().Clone<ApplicationSettingsConfigJson>();
    config!.SoftwareSuite.Simulation = true;
    _cacheService.SetConfigCacheItem(ConfigCacheKey.SoftwareSuiteSettings, config);
    _configFileSaver.Save(config, ConfigCacheKey.SoftwareSuiteSettings);
  }

  public bool Save()
  {
    // Writes the in-memory settings, including any URL set through ConnectionSetting, and returns
    // true whenever the saver returns without throwing.
    _configFileSaver.Save(_connectionSettings, ConfigCacheKey.SuiteConnectionSettings);
    return true;
  }
}
