/*
 * Holds one thermocycler maintenance request (target cycler, cartridge barcode and maintenance
 * type) and its calibration result. It exposes a progress report whose identity and error fields
 * are rewritten from the task on every read.
 */
using Flash.Common.ServiceResponse;
using Flash.Configuration.Extensions;
using Flash.DataModel.Tasks;
using Flash.Features.Business.Maintenance.Calibration.Abstractions.Models;
using Talbetra.Flash.Driver.ThermoController;

namespace Flash.Features.Business.Maintenance.Calibration.Core.Thermocycler.Concrete;

public class TcMaintenanceTask : TaskBase
{
    private readonly TcMaintenanceProgressReport _progressReport;

    public TcMaintenanceTask(string targetCyclerName, string usedCartridgeBarcode, CyclerMaintenanceType maintenanceType)
    {
        TargetCyclerName = targetCyclerName;
        UsedCartridgeBarcode = usedCartridgeBarcode;
        MaintenanceType = maintenanceType;
        // The private init setter is the only way to assign the backing field, so a single report
        // instance lives for the task's lifetime and is shared by every reader.
        TaskProgressReport = new();
    }

    public string TargetCyclerName { get; }

    public string UsedCartridgeBarcode { get; }

    public CyclerMaintenanceType MaintenanceType { get; }

    public CyclerCalibrationResult? CalibrationResult { get; set; }

    public TcMaintenanceProgressReport TaskProgressReport
    {
        get
        {
            _progressReport.ProcessType = MaintenanceType.ToString();
            _progressReport.Barcode = UsedCartridgeBarcode;
            _progressReport.ModuleName = TargetCyclerName;
            _progressReport.Status = ErrorCode;
            // ErrorCode comes from the base task; a failing code whose value is 12 yields "Error
            // 12:" followed by its description, while Success leaves the message empty.
            _progressReport.ErrorMessage = ErrorCode != ServiceResponseCode.Success
                ? $"Error {(int)ErrorCode}:{ErrorCode.GetDescription()}"
                : string.Empty;
            return _progressReport;
        }
        private init => _progressReport = value;
    }
}
