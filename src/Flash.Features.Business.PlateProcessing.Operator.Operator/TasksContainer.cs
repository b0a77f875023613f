/*
 * Plain lists, one per task kind. EnqueueTaskWithPlate routes a task with a plate to its list by
 * runtime type and fills only the return, prime and roll, thermocycle and imaging lists. The scan
 * barcode list is not filled by that method.
 */
using System;
using System.Collections.Generic;
using Flash.DataModel.Tasks;

namespace Flash.Features.Business.PlateProcessing.Operator.Operator
{
    /// <summary>
    /// The tasks the operator has been given and not started yet, one queue per kind of command.
    /// </summary>
    internal sealed class TasksContainer
    {
        public List<ScanBarcodeTask> ScanBarcodeTasks { get; } = new();

        public List<MovePlateTask> ReturnTasks { get; } = new();

        public List<PrimeAndRollTask> PrimeAndRollTasks { get; } = new();

        public List<ThermocycleTask> ThermoCyclerTasks { get; } = new();

        public List<ImagingTask> ImagingTasks { get; } = new();

        /// <summary>
        /// A MovePlateTask goes to ReturnTasks. Any type without a case here throws, so a new task
        /// kind needs its own case and list.
        /// </summary>
        public void EnqueueTaskWithPlate(TaskWithPlateBase task)
        {
            switch (task)
            {
                case MovePlateTask movePlateTask:
                    ReturnTasks.Add(movePlateTask);
                    break;
                case PrimeAndRollTask primeAndRollTask:
                    PrimeAndRollTasks.Add(primeAndRollTask);
                    break;
                case ThermocycleTask thermocycleTask:
                    ThermoCyclerTasks.Add(thermocycleTask);
                    break;
                case ImagingTask imagingTask:
                    ImagingTasks.Add(imagingTask);
                    break;
                default:
                    // Throwing instead of dropping the task makes an unrouted type fail at once
                    // rather than wait in no queue.
                    throw new ArgumentException($"No queue for {task.GetType().Name}.", nameof(task));
            }
        }

        /// <summary>
        /// Gives a one-line summary for logs, for example "Queued tasks: scan=0, return=1,
        /// primeAndRoll=2, thermocycle=0, imaging=1".
        /// </summary>
        public override string ToString() =>
            $"Queued tasks: scan={ScanBarcodeTasks.Count}, return={ReturnTasks.Count}, primeAndRoll={PrimeAndRollTasks.Count}, " +
            $"thermocycle={ThermoCyclerTasks.Count}, imaging={ImagingTasks.Count}";
    }
}
