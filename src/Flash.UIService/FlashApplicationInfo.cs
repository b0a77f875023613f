/*
 * Writes startup information once the application's services are available: system details,
 * version and build date, instrument serial number and type, firmware and software versions,
 * hardware serial numbers, and a console banner. PrintApplicationInfo resolves the cache, logger,
 * hardware and system-information services from the container. It then calls the private helpers
 * in a fixed order, so the start marker and version lines come first in the log. Short lines go
 * through LogInfoForLogAnalyzer, while the larger JSON blocks go through LogInfo.
 */
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Common.Services.SystemInfo.Abstractions;
using Flash.ExternLibs.InstrumentFunctionsLibHelper;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Utils.Application;
using Talbetra.Flash.Common.Logger;
using log4net;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Flash.UIService
{
    public static class FlashApplicationInfo
    {
        public static void PrintApplicationInfo(this IApplicationBuilder app)
        {
            // GetService returns null for an unregistered service, so all four services must be
            // registered before this extension runs.
            ICacheService cacheService = app.ApplicationServices.GetService<ICacheService>();
            ICSWLogger logger = app.ApplicationServices.GetService<ICSWLogger>();

            IHardwareInfo hardwareInfo = app.ApplicationServices.GetService<IHardwareInfo>();
            ISystemInformationProvider systemInformationProvider = app.ApplicationServices.GetService<ISystemInformationProvider>();
            LogSystemInfo(logger, systemInformationProvider);

            var instrumentSettingsJson = cacheService.GetInstrumentSettingsJson();
            logger.LogInfoForLogAnalyzer("Serial No: " + instrumentSettingsJson.GetSerialNumber());
            logger.LogInfoForLogAnalyzer($"Instrument Type: {instrumentSettingsJson.Type}");
            PrintBanner();
            LogVersionInfo(hardwareInfo, logger);
            LogSerialNumber(hardwareInfo, logger);
        }

        private static void LogSerialNumber(IHardwareInfo hardwareInfo, ICSWLogger logger)
        {
            // Serialises whatever the hardware reports as indented JSON, so each entry appears on
            // its own line in the log.
            string hwSerialNumberJson = JsonConvert.SerializeObject(hardwareInfo.GetDeviceSerialNumber(), Formatting.Indented);
            logger.LogInfo($"HW Serial Numbers{Environment.NewLine}{Environment.NewLine}{hwSerialNumberJson}{Environment.NewLine}");
        }

        private static void LogSystemInfo(ICSWLogger logger, ISystemInformationProvider systemInformationProvider)
        {
            // The entry assembly file's last write time is logged as the build date. The "u"
            // pattern prints it as yyyy-MM-dd HH:mm:ssZ without converting the local time to UTC.
            Assembly assembly = Assembly.GetEntryAssembly()!;
            CultureInfo currentCulture = CultureInfo.CurrentCulture;

            FileInfo fileInfo = new FileInfo(assembly.Location);
            DateTime assemblyDate = fileInfo.LastWriteTime;

            string systemInformation = systemInformationProvider.GetSystemInformation();
            logger.LogInfoForLogAnalyzer("********** Starting Flash dPCR Application Service **********");
            logger.LogInfoForLogAnalyzer($"Version Number: {AssemblyUtil.GetVersion()}");
            logger.LogInfoForLogAnalyzer($"Build Date: {assemblyDate:u}");
            logger.LogInfoForLogAnalyzer("System Information: " + systemInformation);
            logger.LogInfo("CurrentCulture: " + currentCulture.Name);
            logger.LogInfo("****************************************************************");
        }

        private static void LogVersionInfo(IHardwareInfo hardwareInfo, ICSWLogger logger)
        {
            // Starts from a copy of the firmware versions keyed by device name and adds two
            // software entries. Because the initializer calls Add, neither key may already appear
            // among the device names.
            Dictionary<string, string> versionInfo = new Dictionary<string, string>(hardwareInfo.GetDeviceFirmwareVersionsByDeviceName())
            {
                // Adding control software version
                { "ControlSoftware", AssemblyUtil.GetVersion().ToString() },

                // Adding instrument functions library version
                { "InstrumentFunctionLib", InstrumentFunctionsLibUtils.GetVersionFromDllFile() }
            };

            string versionInfoAsJson = JsonConvert.SerializeObject(versionInfo, Formatting.Indented);
            logger.LogInfo($"SW/FW Version Information{Environment.NewLine}{Environment.NewLine}{versionInfoAsJson}{Environment.NewLine}");
        }

        private static void PrintBanner()
        {
            // Written straight to the console, not to the logger, so the banner appears only on
            // standard output.
            Console.WriteLine(@"
 ----------------------------------------------------------------------------
 
 ███████╗██╗      █████╗ ███████╗██╗  ██╗    ██████╗ ██████╗  ██████╗██████╗ 
 ██╔════╝██║     ██╔══██╗██╔════╝██║  ██║    ██╔══██╗██╔══██╗██╔════╝██╔══██╗
 █████╗  ██║     ███████║███████╗███████║    ██║  ██║██████╔╝██║     ██████╔╝
 ██╔══╝  ██║     ██╔══██║╚════██║██╔══██║    ██║  ██║██╔═══╝ ██║     ██╔══██╗
 ██║     ███████╗██║  ██║███████║██║  ██║    ██████╔╝██║     ╚██████╗██║  ██║
 ╚═╝     ╚══════╝╚═╝  ╚═╝╚══════╝╚═╝  ╚═╝    ╚═════╝ ╚═╝      ╚═════╝╚═╝  ╚═╝
 
 ----------------------------------------------------------------------------
   Application service is up and running...
 ----------------------------------------------------------------------------
");
        }
    }
}
