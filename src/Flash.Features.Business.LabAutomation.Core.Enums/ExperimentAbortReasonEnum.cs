namespace Flash.Features.Business.LabAutomation.Core.Enums;

/// <summary>
/// Why a RUN_EXPERIMENT command was not run; sent by name (as in <see cref="Abstractions.Models.Constants.Reason"/>).
/// </summary>
internal enum ExperimentAbortReasonEnum
{
    NO_ACTIVE_BOOKING,
    UNKNOWN_ISSUE,
    NO_ENOUGH_DISK_SPACE,
    NO_PLATE,
    NO_MATCHING_BARCODES,
    ISSUE_WITH_LINKING_PLATE,
    PLATE_INVALID_STATE,
    INVALID_MODULE_ID
}
