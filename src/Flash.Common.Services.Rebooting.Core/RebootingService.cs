/*
 * Restarts the Flash service through systemctl, run as superuser, when the host is Linux. On other
 * systems the request is only logged. RestartSoftware is the public entry point and passes a fixed
 * service to the private Restart.
 */
using System;
using Flash.Common.Services.Rebooting.Abstractions;
using Flash.Common.Services.SystemInfo.Abstractions;
using Flash.Configuration.Extensions;
using Flash.Utils.Processes;
using Talbetra.Flash.Common.Logger;

namespace Flash.Common.Services.Rebooting.Core
{
    public class RebootingService : IRebootingService
    {
        private readonly ICSWLogger _logger;
        private readonly ISystemInformationProvider _systemInformationProvider;

        public RebootingService(ICSWLogger logger, ISystemInformationProvider systemInformationProvider)
        {
            _logger = logger;
            _systemInformationProvider = systemInformationProvider;
        }

        private void Restart(GlobalConstants.FlashServices serviceName)
        {
            // The string from GetDescription is used both in the log line and as the systemctl
            // unit name.
            var service = serviceName.GetDescription();
            _logger.LogInfoForLogAnalyzer($"Restarting service: {service}");

            if (_systemInformationProvider.IsLinux)
            {
                // --no-block makes systemctl queue the restart and return without waiting for it
                // to finish.
                var arg = $"--no-block restart {service}";
                int exitCode = ProcessUtility.RunProcessAsSuperUser("systemctl", arg, out var errorMessage);
                // Exit codes 0 and 143 count as success. Any other code throws with the process's
                // error message.
                if (exitCode != 0 && exitCode != 143)
                {
                    throw new InvalidOperationException($"Systemctl returned {exitCode}: {errorMessage}");
                }
            }
        }

        public void RestartSoftware()
        {
            // Only FlashService is ever restarted here.
            Restart(GlobalConstants.FlashServices.FlashService);
        }
    }
}
