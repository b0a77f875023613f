/*
 * Holds the logger names the service registrations pass to log4net's GetLogger; the last two are
 * internal to this assembly.
 */
namespace Flash.Features.LowLevel.Logging.Registrations;

public static class LoggerNames
{
    public const string CSW_LOGGER_NAME = "CSWLogger";
    public const string LIFETIME_PLATE_RUNS_LOGGER = "LifetimePlateRunsLogger";
    internal const string INSTRUMENT_LOGGER_NAME = "InstrumentLogger";
    internal const string DISK_SPACE_SAVER_LOGGER_NAME = "DiskSpaceSaverLogger";
}
