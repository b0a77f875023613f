/*
 * The two states of a command: still processing, or processed.
 */
namespace Flash.Features.Business.LabAutomation.Abstractions.Commands;

public enum CommandStatus
{
    Processing,
    Processed
}
