/*
 * Prime-and-roll step of a plate run. On top of the shared progress handling it carries the motor
 * waypoints, force, velocity and priming stroke to use, set once through object initializers.
 */
using System.Collections.Generic;
using Flash.DataModel.Plates;
using Talbetra.Flash.Driver.Motor;

namespace Flash.DataModel.Tasks;

public class PrimeAndRollTask : ProgressiveTaskBase
{
    public PrimeAndRollTask(int runStepIndex, bool isCompleted, TaskProgressInfo taskProgressInfo, IPlateInfo plateInfo)
        : base(runStepIndex, isCompleted, taskProgressInfo, plateInfo)
    {
        Name = "PrimeAndRollTask";
    }

    public IList<FlashMotorTarget> Waypoints { get; init; }

    public int Force { get; init; }

    public double Velocity { get; init; }

    /// <summary>
    /// Linear motor position for priming
    /// </summary>
    public double PrimingStroke { get; init; }
}
