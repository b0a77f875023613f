/*
 * Runs an action only when the instrument disk reports at least the requested megabytes free, and
 * otherwise skips it. One low-space error is logged per shortage: the flag below is cleared after
 * logging and set again once space is back.
 */
using System;
using Flash.Features.Business.ResourcesAvailability.Abstractions;
using Flash.Utils.Misc.Extensions;
using log4net;

namespace Flash.Features.LowLevel.Logging.Core
{
    internal class DiskSpaceSaver : IDiskSpaceSaver
    {
        private const string NOT_ENOUGH_DISK_SPACE_MESSAGE = "Not enough free space to perform operation";

        private readonly IInstrumentDiskSpaceService _diskSpaceService;

        private readonly ILog _logger;

        /// <summary>
        /// True while a low-space error may still be logged; it starts true.
        /// </summary>
        private bool _logNotEnoughDiskSpaceWarning;

        public DiskSpaceSaver(
            IInstrumentDiskSpaceService diskSpaceService,
            ILog logger)
        {
            _diskSpaceService = diskSpaceService;
            _logger = logger;
            _logNotEnoughDiskSpaceWarning = true;
        }

        public void ExecuteIfEnoughDiskSpaceIsFree(
            Action action,
            int minimumDiskSpaceRequiredInMegabytes,
            string filePath = "",
            string methodName = "",
            int lineNumber = 0
        )
        {
            // With 500 MB required, MbToBytes gives the byte limit, and any free amount below it
            // skips the action.
            if (_diskSpaceService.FreeSpaceInBytes < UnitsExtension.MbToBytes(minimumDiskSpaceRequiredInMegabytes))
            {
                if (_logNotEnoughDiskSpaceWarning)
                {
                    _logger.Error(NOT_ENOUGH_DISK_SPACE_MESSAGE);
                    _logNotEnoughDiskSpaceWarning = false;
                }
            }
            else
            {
                _logNotEnoughDiskSpaceWarning = true;
                action();
            }
        }
    }
}
