/*
 * Maps ApplicationSettings.json onto nested settings classes, one class per section. Each section
 * property starts as a new instance, so it is not null on a freshly built object until something
 * sets it otherwise.
 */
using Flash.Common.Configuration;

namespace Flash.Configuration
{
    /// <summary>
    /// ApplicationSettings.json: the control software, Suite, lab automation and database settings.
    /// </summary>
    public class ApplicationSettingsConfigJson : ConfigJson<ApplicationSettingsConfigJson>
    {
        public ControlSoftwareSettings ControlSoftwareSettings { get; set; } = new ControlSoftwareSettings();

        public SoftwareSuiteSettings SoftwareSuite { get; set; } = new SoftwareSuiteSettings();

        public LabAutomationSettings LabAutomation { get; set; } = new LabAutomationSettings();

        public SQLiteSettings SQLiteSettings { get; set; } = new SQLiteSettings();
    }

    public class ControlSoftwareSettings
    {
        /// <summary>
        /// An int left unset reads as 0, and a string left unset reads as null, here and in the
        /// other sections.
        /// </summary>
        public int WebServicePort { get; set; }

        public bool RemoteAccess { get; set; }
    }

    public class SoftwareSuiteSettings
    {
        public bool Simulation { get; set; }

        public string AcceptVersion { get; set; }

        public int ConnectionCheckLoggingIntervalInSeconds { get; set; }

        public string DateTimeStringFormat { get; set; }

        public bool IgnoreLockApiFailure { get; set; }

        public bool IgnoreRegisterInstrumentApiFailure { get; set; }

        /// <summary>
        /// Like the top-level sections, this nested section is created up front, so it is not null
        /// on a fresh object.
        /// </summary>
        public SoftwareSuiteSynchronizationSettings Synchronization { get; set; } = new SoftwareSuiteSynchronizationSettings();
    }

    public class SoftwareSuiteSynchronizationSettings
    {
        public int ConnectionTimeoutInSeconds { get; set; }

        public int MaxEntries { get; set; }

        /// <summary>
        /// Unlike ConnectionTimeoutInSeconds and RetryDelayAfterFirstFailedSeconds, the two retry
        /// periods carry no unit in their names.
        /// </summary>
        public int PingPeriodBeforeRetry { get; set; }

        public int SleepPeriodBeforeRetry { get; set; }

        public int MaxRetryNumber { get; set; }

        public int RetryDelayAfterFirstFailedSeconds { get; set; }
    }

    public class LabAutomationSettings
    {
        public bool Enable { get; set; }

        public int DefaultWorkerWaitingTime { get; set; }

        public int HeartbeatIntervalInSeconds { get; set; }

        public int RepeatIntervalInSeconds { get; set; }
    }

    public class SQLiteSettings
    {
        public string ConnectionString { get; set; }

        /// <summary>
        /// This is kept as text rather than as an enum, so any value the file holds is accepted at
        /// this point.
        /// </summary>
        public string MinimumLogLevel { get; set; }
    }
}
