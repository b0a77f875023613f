using Flash.Features.Business.PlateProcessing.Abstractions.TaskSequencer.PlatePriority;
using Flash.DataModel.RunSteps;
using Flash.DataModel.EventArguments;
using Flash.DataModel.Plates;
using Flash.Common.ServiceResponse;

namespace Flash.Features.Business.PlateProcessing.Abstractions.TaskSequencer;

/// <summary>
/// Interface for Task Sequencer that handles plates.
/// </summary>
public interface ITaskSequencer : IPlatePriorityController
{
    /// <summary>
    /// Event to called when Calibration plate is added.
    /// </summary>
    event EventHandler<IPlate> CalibrationPlateAdded;
    /// <summary>
    /// Event to called when plate is added.
    /// </summary>
    event EventHandler<IPlate> PlateAdded;
    /// <summary>
    /// event to called when plate is removed.
    /// </summary>
    event EventHandler<PlateRemovedEventArgs> PlateRemoved;
    /// <summary>
    /// Event to called when plate info is reloaded, e.g. after flashing new micropalte. 
    /// </summary>
    event EventHandler<IPlate> ReloadPlateInfo;
    /// <summary>
    /// Event to called when running plate is removed from transcan drawer.
    /// </summary>
    event EventHandler<IPlate> RunningPlateRemovedFromDrawer;
    /// <summary>
    /// Event to called when any plate state is changed.
    /// </summary>
    event EventHandler<PlateStateChangedEventArgs> PlateStateChanged;
    /// <summary>
    /// Abort all running plates by a User.
    /// </summary>
    void AbortAllRunningPlates();
    /// <summary>
    /// Abort running plate by barcode, by a User.
    /// </summary>
    /// <param name="barcode"></param>
    void AbortRunningPlate(string barcode);
    /// <summary>
    /// Run all plates  by a User.
    /// </summary>
    /// <param name="runBy"></param>
    void RunAllPlates(string runBy);
    /// <summary>
    /// run plate by a user.
    /// </summary>
    /// <param name="barcode"></param>
    /// <param name="runBy"></param>

    void RunPlate(string barcode, string runBy);
    /// <summary>
    /// Get all the plates. 
    /// </summary>
    IReadOnlyList<IPlate> GetAllPlates();
    
    /// <summary>
    /// Get plate by barcode.
    /// </summary>
    /// <param name="barcode"></param>
    /// <returns></returns>
    IPlate GetPlate(string barcode);
    
    /// <summary>
    /// Check any plates are still running.
    /// </summary>
    /// <returns></returns>
    bool IsAnyRunningPlates();
    
    /// <summary>
    /// Reset plate error status after all Slots are vacant.
    /// </summary>
    /// <param name="plateBarcode"></param>
    void ResetPlateErrorStatus(string plateBarcode);

    /// <summary>
    /// Reset plate state after all Slots are vacant.
    /// </summary>
    void ResetPlateState(string plateBarcode);

    /// <summary>
    /// Set run steps and uuid for a plate.
    /// </summary>
    /// <param name="plateBarcode"></param>
    /// <param name="newUuid"></param>
    /// <param name="runSteps"></param>
    /// <returns></returns>
    ServiceResponseCode SetRunStepsAndUuid(string plateBarcode, string newUuid, IReadOnlyList<RunStepBase> runSteps);
}
