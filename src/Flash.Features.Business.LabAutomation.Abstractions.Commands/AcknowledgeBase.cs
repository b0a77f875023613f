/*
 * Base for replies: Event holds the text, each subclass fixes EventType, and the schema version
 * starts at 1.
 */
namespace Flash.Features.Business.LabAutomation.Abstractions.Commands;

public abstract class AcknowledgeBase
{
    public string Event { get; set; } = default!;

    public abstract string EventType { get; }

    public int PayloadSchemaVersion { get; set; } = 1;
}
