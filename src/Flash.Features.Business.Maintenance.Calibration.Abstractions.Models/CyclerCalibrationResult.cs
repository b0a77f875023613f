/*
 * Holds one cycler calibration's identifiers, its maintenance outputs and whether writing its
 * report succeeded; the outputs list starts as null until it is set.
 */
using System.Collections.Generic;

namespace Flash.Features.Business.Maintenance.Calibration.Abstractions.Models
{
    public class CyclerCalibrationResult
    {
        public string CyclerSerialNumber { get; set; }

        public int CyclerID { get; set; }

        public string CartridgeSerialNumber { get; set; }

        public List<CyclerMaintenanceOutput> MaintenanceOutputs { get; set; }

        public bool GenerateCyclerCalibrationReportSuccess { get; set; }
    }
}
