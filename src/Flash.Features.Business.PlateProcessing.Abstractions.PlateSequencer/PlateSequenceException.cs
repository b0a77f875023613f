/*
 * Exception PlateSequencer throws when a task or plate state has no handled transition.
 */
namespace Flash.Features.Business.PlateProcessing.Abstractions.PlateSequencer;

public sealed class PlateSequenceException : Exception
{
    public PlateSequenceException(string message)
        : base(message)
    {
    }
}
