/*
 * Declares the conversion of a run step into a progressive task for a given plate sequencer,
 * depending on whether an automatic sealer is used.
 */
using Flash.DataModel.RunSteps;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Abstractions.PlateSequencer;

namespace Flash.Features.Business.PlateProcessing.Core.TaskSequencer
{
    public interface IRunStepToTaskConverter
    {
        ProgressiveTaskBase Convert(RunStepBase runStep, Abstractions.PlateSequencer.PlateSequencer plateSequencer, bool isAutomaticSealerUsed);
    }
}
