/*
 * Common command fields: CommandId starts as Guid.Empty, and Type may be null.
 */
namespace Flash.Features.Business.LabAutomation.Abstractions.Commands;

public class PayloadBase
{
    public Guid CommandId { get; set; } = default!;
    public string? Type { get; set; } = default!;
}
