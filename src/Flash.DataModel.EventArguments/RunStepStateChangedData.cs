/*
 * Immutable pairing of a plate with the run step whose state changed, so listeners receive both
 * together.
 */
using Flash.DataModel.Plates;
using Flash.DataModel.RunSteps;

namespace Flash.DataModel.EventArguments;

public class RunStepStateChangedData
{
    public RunStepStateChangedData(IPlate plate, RunStepBase runStep)
    {
        this.Plate = plate;
        this.RunStep = runStep;
    }

    public IPlate Plate { get; }

    public RunStepBase RunStep { get; }
}
