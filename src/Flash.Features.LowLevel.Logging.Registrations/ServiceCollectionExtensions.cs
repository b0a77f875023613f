/*
 * Registers the CSW, lifetime plate run, instrument and disk space saver loggers as dependency
 * injection singletons, each built from a named log4net logger. The disk space saver is built from
 * the resolved IInstrumentDiskSpaceService, and the CSW and instrument loggers are wrapped in
 * decorators that take it. The lifetime plate logger gets no such wrapper. Each factory runs on
 * first resolution, not at registration.
 */
using Flash.Features.LowLevel.Logging.Core;
using Flash.Features.LowLevel.Logging.Core.Csw;
using Flash.Features.LowLevel.Logging.Core.Instrument;
using Flash.Features.Business.ResourcesAvailability.Abstractions;
using Talbetra.Flash.Common.Logger;
using InstrumentFunctions;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace Flash.Features.LowLevel.Logging.Registrations;

[ExcludeFromCodeCoverage]
public static class ServiceCollectionExtensions
{
    public static void AddCswLogging(this IServiceCollection services)
    {
        // Taken here, outside the factories: GetCallingAssembly reports the assembly that called
        // AddCswLogging, and that assembly selects the log4net repository for every logger below.
        // Inside a lambda the caller would differ.
        Assembly assembly = Assembly.GetCallingAssembly();

        services.AddSingleton<IDiskSpaceSaver>(sp =>
        {
            IInstrumentDiskSpaceService instrumentDiskSpaceService = sp.GetRequiredService<IInstrumentDiskSpaceService>();
            ILog logger = LogManager.GetLogger(assembly, LoggerNames.DISK_SPACE_SAVER_LOGGER_NAME);
            return new DiskSpaceSaver(instrumentDiskSpaceService, logger);
        });

        services.AddSingleton<ICSWLogger>(sp =>
        {
            ILog cswLogger = LogManager.GetLogger(assembly, LoggerNames.CSW_LOGGER_NAME);
            var innerLogger = new CSWLogger(cswLogger);
            // Resolved from the same provider, so both wrappers share one saver instance.
            IDiskSpaceSaver diskSpaceSaver = sp.GetRequiredService<IDiskSpaceSaver>();
            return new DiskSpaceSavingCSWLogger(innerLogger, diskSpaceSaver);
        });
        // Not wrapped, so plate run logging bypasses the disk space saver.
        services.AddSingleton<ILifetimePlateLogger>(_ =>
        {
            ILog log = LogManager.GetLogger(assembly, LoggerNames.LIFETIME_PLATE_RUNS_LOGGER);
            return new LifetimePlateLogger(log);
        });

        services.AddSingleton<IInstrumentLogger>(sp =>
        {
            ILog logger = LogManager.GetLogger(assembly, LoggerNames.INSTRUMENT_LOGGER_NAME);
            var innerLogger = new InstrumentLogger(logger);
            IDiskSpaceSaver diskSpaceSaver = sp.GetRequiredService<IDiskSpaceSaver>();
            return new DiskSpaceSavingInstrumentLogger(innerLogger, diskSpaceSaver);
        });
    }
}
