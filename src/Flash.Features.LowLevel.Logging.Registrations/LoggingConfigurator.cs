/*
 * Configures log4net from Log.config and watches that file, so later edits are reapplied while
 * running.
 */
using Flash.Features.LowLevel.Logging.Core.Appenders;
using log4net.Config;
using System;
using System.IO;

namespace Flash.Features.LowLevel.Logging.Registrations;

public static class LoggingConfigurator
{
    private const string CONFIG_FILE_NAME = "Log.config";

    public static void Configure()
    {
        Type appenderType = typeof(TalbetraFileAppender);

        // A relative name, so it resolves against the current working directory.
        var configFile = new FileInfo(CONFIG_FILE_NAME);
        XmlConfigurator.ConfigureAndWatch(configFile);
    }
}
