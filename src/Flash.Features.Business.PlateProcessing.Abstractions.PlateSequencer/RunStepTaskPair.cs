/*
 * Links one run step to the progressive task created for it; PlateSequencer looks up either side
 * from the other.
 */
using Flash.DataModel.RunSteps;
using Flash.DataModel.Tasks;

namespace Flash.Features.Business.PlateProcessing.Abstractions.PlateSequencer;

public sealed class RunStepTaskPair
{
    public RunStepTaskPair(RunStepBase runStep, ProgressiveTaskBase task)
    {
        RunStep = runStep;
        Task = task;
    }

    public ProgressiveTaskBase Task { get; }

    public RunStepBase RunStep { get; }
}
