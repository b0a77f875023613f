/*
 * Thermocycling step of a plate run. It takes its cycle list from a ThermocycleRunStep and gets
 * progress and state from ProgressiveTaskBase. It also holds the last iteration reached, which
 * whatever runs the task sets as cycling goes on.
 */
using System.Collections.Generic;
using static System.Environment;
using System.Linq;
using Flash.DataModel.Plates;
using Flash.DataModel.Profile;
using Flash.DataModel.RunSteps;

namespace Flash.DataModel.Tasks;

public class ThermocycleTask : ProgressiveTaskBase
{
    public ThermocycleTask(ThermocycleRunStep thermocycleRunStep, TaskProgressInfo taskProgressInfo,
        IPlateInfo plateInfo)
        : base(thermocycleRunStep.Index, thermocycleRunStep.IsCompleted, taskProgressInfo, plateInfo)
    {
        Name = "ThermocycleTask";
        Cycles = thermocycleRunStep.Cycles;
    }

    public IReadOnlyList<ThermocycleProfileCycling> Cycles { get; }

    public ThermoCycleIteration LastIteration { get; set; }

    public override string ToString()
    {
        // A null cycle list prints as "Cycles: " with nothing after it.
        var cycles = string.Join(NewLine, Cycles ?? Enumerable.Empty<ThermocycleProfileCycling>());
        return "Cycles: " + cycles;
    }
}
