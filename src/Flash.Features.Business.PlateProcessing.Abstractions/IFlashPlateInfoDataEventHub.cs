namespace Flash.Features.Business.PlateProcessing.Abstractions;

/// <summary>
/// Keeps the plate infos (store, database, Suite, LEDs, UI) in step with the task sequencer's plates and their run steps.
/// Resolving it subscribes it to the task sequencer's events.
/// </summary>
public interface IFlashPlateInfoDataEventHub
{
}
