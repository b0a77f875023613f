namespace Flash.Features.Business.LabAutomation.Abstractions.Models;

public enum AcknowledgeStatus
{
    Completed,
    Error
}
