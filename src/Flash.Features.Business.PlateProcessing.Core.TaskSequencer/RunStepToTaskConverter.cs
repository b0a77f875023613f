using System;
using System.Linq;
using Flash.DataModel.Microplate;
using Flash.DataModel.Plates;
using Flash.DataModel.RunSteps;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Abstractions.PlateSequencer;

namespace Flash.Features.Business.PlateProcessing.Core.TaskSequencer
{
    /// <summary>
    /// Makes the task that runs a run step of a plate; the task shares the run step's progress.
    /// </summary>
    public sealed class RunStepToTaskConverter : IRunStepToTaskConverter
    {
        public ProgressiveTaskBase Convert(RunStepBase runStep, Abstractions.PlateSequencer.PlateSequencer plateSequencer, bool isAutomaticSealerUsed)
        {
            TaskProgressInfo progressInfo = runStep.GetTaskProgressInfoInstance();
            ProgressiveTaskBase task = runStep switch
            {
                PrimeAndRollRunStep primeAndRoll => CreatePrimeAndRollTask(primeAndRoll, plateSequencer, progressInfo),
                ThermocycleRunStep thermocycle => new ThermocycleTask(thermocycle, progressInfo, plateSequencer.PlateInfo)
                {
                    LastIteration = thermocycle.LastIteration
                },
                ImagingRunStep imaging => new ImagingTask(imaging, progressInfo, plateSequencer.PlateInfo),
                _ => throw new ArgumentException($"No task runs a {runStep.GetType().Name}.", nameof(runStep))
            };

            task.IsAutomaticSealerUsed = isAutomaticSealerUsed;
            progressInfo.EstimatedTotalStepTime = EstimateMilliseconds(task, progressInfo.EstimatedTotalStepTime);
            if (runStep.IsCompleted)
            {
                progressInfo.ElapsedStepTime = progressInfo.EstimatedTotalStepTime;
            }

            return task;
        }

        /// <summary>
        /// The step's time (ms) as far as the step tells it (progress and remaining times are shares of it): the holds of
        /// every cycle of a thermocycling, one exposure (µs) per image of an imaging, at least 1 ms.
        /// </summary>
        private static int EstimateMilliseconds(ProgressiveTaskBase task, int estimate) => task switch
        {
            ThermocycleTask thermocycle => thermocycle.Cycles.Sum(c => c.NumberOfCycles * c.CyclingSteps.Sum(s => s.Duration)) * 1000,
            ImagingTask { PlateInfo.MicroplateReference: not null } imaging when imaging.ImagingChannels.Count > 0 =>
                Math.Max(1, (int)(imaging.ImagesToCaptureCount * imaging.ImagingChannels.Average(c => c.DurationOfExposure) / 1000)),
            _ => estimate
        };

        /// <summary>
        /// The fill follows the waypoints of the run step's velocity profile (of the plate's microplate reference); the
        /// roll uses the reference's roller settings, with the force and the priming stroke the barcode carries if any.
        /// </summary>
        private static PrimeAndRollTask CreatePrimeAndRollTask(PrimeAndRollRunStep runStep, IPlate plate, TaskProgressInfo progressInfo)
        {
            IMicroplateReference reference = plate.MicroplateReference;
            VelocityProfile profile = reference.VelocityProfiles?.FirstOrDefault(p => p.Uuid == runStep.VelocityProfile)
                                      ?? throw new ArgumentException($"Velocity profile {runStep.VelocityProfile} not found in microplate reference {reference.PlateType}.");

            int force = reference.Roller?.Force ?? 0;
            if (plate.Metadata?.Force != null && plate.Metadata.Force.TryGetForce(out int barcodeForce))
            {
                force = barcodeForce;
            }

            float primingStroke = 0;
            plate.Metadata?.PrimingStroke?.TryGetPrimingStroke(out primingStroke);

            return new PrimeAndRollTask(runStep.Index, runStep.IsCompleted, progressInfo, plate.PlateInfo)
            {
                Waypoints = profile.Waypoints,
                Force = force,
                Velocity = reference.Roller?.Velocity ?? 0,
                PrimingStroke = primingStroke
            };
        }
    }
}
