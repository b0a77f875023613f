/*
 * Turns a cycler's maintenance-completed event, its serial number and the cartridge barcode into
 * the list of maintenance outputs that a calibration report lists.
 */
using System.Collections.Generic;
using Flash.Features.Business.Maintenance.Calibration.Abstractions.Models;
using Talbetra.Flash.Driver.ThermoController;

namespace Flash.Features.Business.Maintenance.Calibration.Abstractions
{
    /// <summary>
    /// The outputs of a finished cycler calibration process.
    /// </summary>
    public interface IThermocyclerCalibrationOutputService
    {
        List<CyclerMaintenanceOutput> Calculate(CyclerMaintenanceCompletedEventArgs completedEvent, string cyclerSerialNumber,
            string cartridgeBarcode);
    }
}
