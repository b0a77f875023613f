/*
 * Mutable snapshot of one maintenance run, filled by the task's report getter and advanced by the
 * watchdog poll.
 */
using Flash.Common.ServiceResponse;

namespace Flash.Features.Business.Maintenance.Calibration.Core.Thermocycler.Concrete;

public class TcMaintenanceProgressReport
{
    public string? ModuleName { get; set; }

    public string? Barcode { get; set; }

    public string? ErrorMessage { get; set; }

    public ServiceResponseCode? Status { get; set; }

    public string? ProcessType { get; set; }

    /// <summary>
    /// Percent complete as read from the module; the watchdog stops reading progress once it
    /// reaches 100.
    /// </summary>
    public int ProgressPercentage { get; set; }

    public bool? IsProcessing { get; set; }

    public bool? IsFinished { get; set; }
}
