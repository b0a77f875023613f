/*
 * Copies every servicing temperature log of one cycler from the directory
 * ThermocycleServicingCommand writes to onto the primary removable disk, then syncs the disk.
 * Files are chosen by the cycler name prefix, and a missing directory counts as no logs.
 */
using System.IO;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.RemovableDisk.Abstractions;
using Flash.DataModel.Service;
using Flash.Features.Business.Maintenance.Servicing.Core.Thermocycler.Concrete;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.Maintenance.Servicing.Core
{
    /// <summary>
    /// Copies the temperature logs of a cycler's servicing heats to the removable disk.
    /// </summary>
    public class ServicingService
    {
        private readonly IRemovableDiskService _removableDiskService;
        private readonly ICSWLogger _logger;

        public ServicingService(IRemovableDiskService removableDiskService, ICSWLogger logger)
        {
            _removableDiskService = removableDiskService;
            _logger = logger;
        }

        public ServiceResponseCode CopySingleThermocyclingToDisk(CyclerSingleThermocyclingData data)
        {
            string diskRoot = _removableDiskService.GetPrimaryRemovableDiskRootDirectory();
            // A cycler named TC1 selects the files that begin with TC1_ and end in .csv, which are
            // the ones its heats wrote.
            string[] logs = Directory.Exists(ThermocycleServicingCommand.LOGS_DIRECTORY)
                ? Directory.GetFiles(ThermocycleServicingCommand.LOGS_DIRECTORY, $"{data.ModuleName}_*.csv")
                : System.Array.Empty<string>();
            // No disk and no logs both give FileOrDirectoryNotFound; only the log line tells which
            // case happened.
            if (diskRoot is null || logs.Length == 0)
            {
                _logger.LogError($"Servicing logs of {data.ModuleName} not copied: {(diskRoot is null ? "no removable disk" : "no logs")}.");
                return ServiceResponseCode.FileOrDirectoryNotFound;
            }

            foreach (string log in logs)
            {
                // Overwriting is allowed, so copying again replaces files of the same name on the
                // disk.
                File.Copy(log, Path.Combine(diskRoot, Path.GetFileName(log)), true);
            }

            // The disk is synced once, after all files have been copied.
            _removableDiskService.SafelySyncDisk();
            _logger.LogInfo($"Servicing logs of {data.ModuleName} copied to {diskRoot}: {logs.Length} files.");
            return ServiceResponseCode.Success;
        }
    }
}
