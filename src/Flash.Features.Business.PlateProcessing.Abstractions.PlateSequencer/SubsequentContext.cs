namespace Flash.Features.Business.PlateProcessing.Abstractions.PlateSequencer;

/// <summary>
/// Plate Context that used by Subsequent Plate.(specifically on Thermocycle)
/// </summary>
public enum SubsequentContext
{
    /// <summary>
    /// Plate is no longer under subsequent context
    /// </summary>
    None = 0,

    /// <summary>
    /// This plate is under subsequent context, but has not yet been handled (still waiting for other plates)
    /// </summary>
    Handling= 1,

    /// <summary>
    /// This plate is under subsequent context and has been handled?. 
    /// (Already postponed and other plate is running).
    /// </summary>
    Handled= 2,

    // The names the task sequencer uses.
    Postponing = Handling,
    /// <summary>
    /// Postponing and Handling share a value, as do ProcessingFinished and Handled, so ToString may
    /// print either name of a pair.
    /// </summary>
    ProcessingFinished = Handled
}
