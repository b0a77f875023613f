using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using System;
using System.Threading.Tasks;
using Flash.Common.Coordinate;
using Flash.Features.Business.PlateProcessing.Operator.Commands;
using Talbetra.Flash.Common.Logger;
using Flash.Module.Hand;

namespace Flash.Features.Business.HandCalibration.Core.GripperCalibration.Concrete;

/// <summary>
///     Command to hand gripper.
/// </summary>
public class GripperCommand : CommandBase<GripperTask, ICommandNotifier>, Flash.DataModel.Modules.ICommand
{
    private readonly IHandModule _handModule;

    /// <summary>
    ///     Initializes a new instance of the <see cref="GripperCommand" /> class.
    /// </summary>
    /// <param name="hand">The hand module abstraction.</param>
    /// <param name="task">The task to run.</param>
    /// <param name="notifier"> The notifier.</param>
    /// <param name="logger">The logger.</param>
    public GripperCommand(IHandModule hand, GripperTask task, ICommandNotifier notifier, ICSWLogger logger)
        : base(task, notifier, logger)
    {
        _handModule = hand;
    }

    /// <inheritdoc />
    public Task RunAsync()
    {
        // The hand is booked before the work starts and released in the finally block on the
        // worker thread, so it stays booked until the grip or ungrip ends, even when it fails.
        _handModule.BookedBy = this;

        // The start notification is sent on the calling thread before the worker starts, while the
        // end notification is sent from the worker.
        NotifyTaskStart();
        return Task.Run(() =>
        {
            try
            {
                if (CommandTask.TaskType == GripperTaskType.Grip)
                {
                    // A recovery position switches to the recovering grip; without one, a plain
                    // grip is used.
                    if (CommandTask.HandRecoverySafePosition != null)
                        _handModule.GripWithRecovery(CommandTask.HandRecoverySafePosition);
                    else
                        _handModule.Grip();
                }
                else
                {
                    _handModule.UnGrip();
                }


                // The task is marked Done only when the hand call returns without throwing;
                // failures go to HandleError instead.
                CommandTask.State = TaskState.Done;
            }
            catch (Exception e)
            {
                HandleError(e);
            }
            finally
            {
                // Runs after success and failure alike, so listeners always get the end and the
                // hand is always released.
                NotifyTaskEnd();
                _handModule.BookedBy = null;
            }
        });
    }
}

/// <summary>
///     Task for GripperCommand.
/// </summary>
public class GripperTask : TaskBase
{
    /// <summary>
    ///     Initializes a new instance of the <see cref="GripperTask" /> class.
    /// </summary>
    /// <param name="type">The type of task.</param>
    /// <param name="handRecoverySafePosition">Coordinates to safe recovery.</param>
    public GripperTask(GripperTaskType type, FloatPosition handRecoverySafePosition = null)
    {
        TaskType = type;
        // Null, the default, means a Grip task uses the plain grip without recovery.
        HandRecoverySafePosition = handRecoverySafePosition;
    }

    /// <summary>
    ///     Gets the type of the gripper task.
    /// </summary>
    public GripperTaskType TaskType { get; }

    /// <summary>
    /// Recovery from error that might occur during hand picks up the plate.
    /// </summary>
    public FloatPosition HandRecoverySafePosition { get; }
}
