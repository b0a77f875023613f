/*
 * Builds a thermocycler calibration PDF from a template into the system temp folder, copies every
 * matching PDF for this instrument to the primary removable disk, and deletes them afterwards.
 * Files are found by a name pattern built from the instrument serial number in the cached
 * settings, so generation, copying and removal all depend on PDF_NAME_FORMAT. Generation and
 * copying return service codes instead of throwing for failures inside their try blocks.
 */
using Flash.Features.Business.Maintenance.Calibration.Abstractions.Models;
using Flash.Storages.Cache.Abstractions;
using Talbetra.Flash.Common.Logger;
using Flash.Common.ServiceResponse;
using Flash.Feature.LowLevel.FileWatcher.Abstractions;
using Flash.Features.LowLevel.PdfSimple.Abstractions;
using Flash.Utils.FileSystem;
using System.IO;
using Flash.Common.Services.RemovableDisk.Abstractions;

namespace Flash.Features.Business.Maintenance.Calibration.Core.Thermocycler;

public class ThermocyclerCalibrationReportService : IThermocyclerCalibrationReportService
{
    /// <summary>
    /// This path is relative to the config folder returned by the file watcher service.
    /// </summary>
    private const string CONFIG_TEMPLATE_PATH = "Thermocycler/Templates/CyclerCalibrationReportTemplate.frx";
    /// <summary>
    /// The fields are instrument serial, cycler id and date; for serial SN1 and cycler 2 the name
    /// is SN1_TC2_ followed by the ddMMyy date and .pdf.
    /// </summary>
    private const string PDF_NAME_FORMAT = "{0}_TC{1}_{2}.pdf";

    private readonly ICacheService _cacheService;
    private readonly IPdfGeneratorService _pdfGeneratorService;
    private readonly IFileWatcherService _fileWatcherService;
    private readonly IFileSystemUtility _fileSystemUtility;
    private readonly IRemovableDiskService _diskService;
    private readonly ICSWLogger _logger;
    /// <summary>
    /// Reports are staged here between generation and the copy to disk.
    /// </summary>
    private readonly string _tempFolder = Path.GetTempPath();

    public ThermocyclerCalibrationReportService(IPdfGeneratorService pdfGeneratorService,
        IRemovableDiskService diskService,
        IFileSystemUtility fileSystemUtility,
        ICacheService cacheService,
        IFileWatcherService fileWatcherService,
        ICSWLogger logger)
    {
        _cacheService = cacheService;

        _pdfGeneratorService = pdfGeneratorService;
        _fileSystemUtility = fileSystemUtility;
        _diskService = diskService;
        _fileWatcherService = fileWatcherService;
        _logger = logger;
    }

    public ServiceResponseCode GenerateReport(CyclerCalibrationResult cyclerCalibrationResult)
    {
        _logger.LogInfo($"[CyclerCalibrationReport] Start generate cycler calibration report");

        // Settings are read before the try, so a failure here is thrown to the caller rather than
        // mapped to ReportServiceGenerateError.
        var instrumentSettings = _cacheService.GetInstrumentSettingsJson();
        string instrumentSN = instrumentSettings.SerialNumber;
        string pdfName = string.Format(PDF_NAME_FORMAT,
                                               instrumentSN, cyclerCalibrationResult.CyclerID, DateTime.Today.ToString("ddMMyy"));
        string reportPath = Path.Combine(_tempFolder, pdfName);
        try
        {
            var configReportPath = Path.Combine(_fileWatcherService.GetConfigPath(), CONFIG_TEMPLATE_PATH);
            // The steps run in order: open the template, register each data source under its name,
            // then render to reportPath.
            _pdfGeneratorService.StartGenerateReportFromTemplate(configReportPath);
            _pdfGeneratorService.RegisterDataForReport(cyclerCalibrationResult.MaintenanceOutputs, "MaintenanceOutputs");

            // A one-element array of an anonymous type gives the report a single row holding the
            // two serial numbers.
            var calibrationInfo = new[]
            {
                new
                {
                    CartridgeSerialNumber = cyclerCalibrationResult.CartridgeSerialNumber,
                    CyclerSerialNumber = cyclerCalibrationResult.CyclerSerialNumber
                }
            };

            _pdfGeneratorService.RegisterDataForReport(calibrationInfo, "CyclerCalibrationInfos");
            _pdfGeneratorService.GeneratePdfReport(reportPath);

            _logger.LogInfo($"[CyclerCalibrationReport] Cycler calibration report generated to {reportPath}");
            return ServiceResponseCode.Success;
        }
        catch (Exception ex)
        {
            // Any failure while loading the template, registering data or rendering is logged and
            // returned as ReportServiceGenerateError.
            _logger.LogException($"[CyclerCalibrationReport] During generating cycler calibration report " +
                $"unexpected exception occur. Error code = ({(int)ServiceResponseCode.ReportServiceGenerateError}) " +
                $"{ServiceResponseCode.ReportServiceGenerateError}", ex);
            return ServiceResponseCode.ReportServiceGenerateError;
        }
    }

    public ServiceResponseCode SaveReportToUsbDrive()
    {
        try
        {
            var instrumentSettings = _cacheService.GetInstrumentSettingsJson();
            string instrumentSN = instrumentSettings.SerialNumber;
            // With '?' and "*" in the id and date slots, the format becomes a wildcard pattern
            // such as SN1_TC?_*.pdf that matches this instrument's reports for different cyclers
            // and days.
            string searchPattern = string.Format(PDF_NAME_FORMAT,
                                                instrumentSN, '?', "*");
            string[] reportNames = Directory.GetFiles(_tempFolder, searchPattern);
            // When nothing matches, it returns FileOrDirectoryNotFound without touching the
            // removable disk.
            if (reportNames.Length == 0)
            {
                _logger.LogError($"[CyclerCalibrationReport] There is no cycler calibration report files in source path {_tempFolder}. " +
                    $"Error code = ({(int)ServiceResponseCode.FileOrDirectoryNotFound}) {ServiceResponseCode.FileOrDirectoryNotFound}");
                return ServiceResponseCode.FileOrDirectoryNotFound;
            }
            foreach (string sourcePath in reportNames)
            {
                // Each file keeps its name at the root of the primary removable disk, and the copy
                // overwrites any existing file.
                string destPath = Path.Combine(_diskService.GetPrimaryRemovableDiskRootDirectory(), Path.GetFileName(sourcePath));
                _fileSystemUtility.Copy(sourcePath, destPath, true);
            }
            return ServiceResponseCode.Success;
        }
        catch (FileNotFoundException fileNotFoundException)
        {
            _logger.LogException($"[CyclerCalibrationReport] There is no cycler calibration report files in source path {_tempFolder}. " +
                $"Error code = ({(int)ServiceResponseCode.FileOrDirectoryNotFound}) {ServiceResponseCode.FileOrDirectoryNotFound}", fileNotFoundException);
            return ServiceResponseCode.FileOrDirectoryNotFound;
        }
        catch (Exception ex)
        {
            // Every other exception, including disk errors, is also returned as
            // FileOrDirectoryNotFound.
            _logger.LogException($"[CyclerCalibrationReport] During saving cycler calibration report unexpected exception occur. " +
                $"Error code = ({(int)ServiceResponseCode.FileOrDirectoryNotFound}) {ServiceResponseCode.FileOrDirectoryNotFound}", ex);

            return ServiceResponseCode.FileOrDirectoryNotFound;
        }
    }

    public ServiceResponseCode RemoveReportFiles()
    {
        // Nothing here is caught, so errors reading settings or listing the folder reach the
        // caller; when no file matches, it still returns Success.
        var instrumentSettings = _cacheService.GetInstrumentSettingsJson();
        string instrumentSN = instrumentSettings.SerialNumber;
        string searchPattern = string.Format(PDF_NAME_FORMAT,
                                            instrumentSN, '?', "*");
        string[] reportNames = Directory.GetFiles(_tempFolder, searchPattern);
        foreach (string fileName in reportNames)
        {
            _fileSystemUtility.DeleteFileIgnoreErrors(fileName);
        }
        return ServiceResponseCode.Success;
    }
}
