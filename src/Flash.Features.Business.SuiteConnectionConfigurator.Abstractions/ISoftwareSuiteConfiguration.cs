/*
 * Exposes the Suite connection settings: flags for ignoring lock and register failures, remote and
 * simulation switches, timing values, time format and URL; simulation toggles, and Save reports
 * its outcome as a bool.
 */
using Flash.DataModel.Suite;

namespace Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;

public interface ISoftwareSuiteConfiguration
{
  bool IgnoreLockApiFailure { get; }

  bool IgnoreRegisterInstrumentApiFailure { get; }

  bool RemoteConnection { get; }

  bool SimulationMode { get; }

  int ConnectionCheckLoggingIntervalInSeconds { get; }

  int MaxEntries { get; }

  int PingPeriod { get; }

  int SleepPeriod { get; }

  int ConnectionTimeout { get; }

  string TimeFormat { get; }

  string Url { get; }

  SuiteConnectionSettings ConnectionSetting { get; set; }

  void DisableSuiteSimulation();

  void EnableSuiteSimulation();

  bool Save();
}
