namespace Flash.Features.Business.LabAutomation.Abstractions.Models;

public enum AcknowledgeStatus
{
    Completed,
    Error,

    // the names the acknowledgement's sender uses
    Succeeded = Completed,
    Failed = Error
}
