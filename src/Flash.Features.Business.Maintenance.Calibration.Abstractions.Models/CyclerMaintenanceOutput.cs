using System;

namespace Flash.Features.Business.Maintenance.Calibration.Abstractions.Models
{
    /// <summary>
    /// One finished maintenance process of a cycler, as the calibration report lists it.
    /// </summary>
    public class CyclerMaintenanceOutput
    {
        public int ProcessId { get; set; }

        public string MaintenanceType { get; set; }

        public string CyclerSerialNumber { get; set; }

        public string CartridgeBarcode { get; set; }

        public DateTime Date { get; set; }
    }
}
