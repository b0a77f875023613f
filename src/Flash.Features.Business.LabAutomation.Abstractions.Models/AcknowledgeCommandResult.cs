using System.Net;

namespace Flash.Features.Business.LabAutomation.Abstractions.Models;

/// <summary>
/// How Suite took the acknowledgement of a command; one not completed is sent again.
/// </summary>
public sealed class AcknowledgeCommandResult
{
    public AcknowledgeCommandResult(Guid commandId, AcknowledgeStatus status, HttpStatusCode? statusCode = null)
    {
        CommandId = commandId;
        Status = status;
        StatusCode = statusCode;
    }

    public Guid CommandId { get; }

    public AcknowledgeStatus Status { get; }

    public HttpStatusCode? StatusCode { get; }

    public bool IsCompleted => Status == AcknowledgeStatus.Succeeded;
}
