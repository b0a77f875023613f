using Flash.Features.Business.Maintenance.Calibration.Abstractions;
using Flash.Features.Business.Maintenance.Calibration.Abstractions.Models;
using Talbetra.Flash.Driver.ThermoController;

namespace Flash.Features.Business.Maintenance.Calibration.Core.Thermocycler;

/// <summary>
/// The outputs of a finished cycler calibration: the process the cycler completed, with the cycler and cartridge it ran on.
/// </summary>
public class ThermocyclerCalibrationOutputService : IThermocyclerCalibrationOutputService
{
    public List<CyclerMaintenanceOutput> Calculate(CyclerMaintenanceCompletedEventArgs completedEvent, string cyclerSerialNumber,
        string cartridgeBarcode)
    {
        return new List<CyclerMaintenanceOutput>
        {
            new()
            {
                ProcessId = completedEvent.ProcessID,
                MaintenanceType = completedEvent.Type.ToString(),
                CyclerSerialNumber = cyclerSerialNumber,
                CartridgeBarcode = cartridgeBarcode,
                Date = DateTime.Now
            }
        };
    }
}
