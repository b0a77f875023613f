using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using System;
using System.Threading.Tasks;
using Flash.Features.Business.PlateProcessing.Operator.Commands;
using Talbetra.Flash.Common.Logger;
using Flash.Module.Hand;

namespace Flash.Features.Business.HandCalibration.Core.GripperCalibration.Concrete;

/// <summary>
///     Command to hand gripper with calibration task.
/// </summary>
public class HandGripperCalibrationCommand : CommandBase<HandGripperCalibrationTask, ITriggerNotifier>, Flash.DataModel.Modules.ICommand
{
    private readonly IHandModule _handModule;

    /// <summary>
    ///     Initializes a new instance of the <see cref="HandGripperCalibrationCommand" /> class.
    /// </summary>
    /// <param name="handModule">The hand module abstraction.</param>
    /// <param name="task">The task to run.</param>
    /// <param name="notifier"> The notifier.</param>
    /// <param name="logger">The logger.</param>
    public HandGripperCalibrationCommand(IHandModule handModule, HandGripperCalibrationTask task,
        ITriggerNotifier notifier, ICSWLogger logger)
        : base(task, notifier, logger)
    {
        _handModule = handModule;
    }

    /// <inheritdoc />
    public Task RunAsync()
    {
        // Booked and released exactly as in GripperCommand: it is held from before the worker
        // starts until the finally block ends.
        _handModule.BookedBy = this;

        NotifyTaskStart();
        return Task.Run(() =>
        {
            try
            {
                // The inherited TaskType and recovery position are not read here; this command
                // always grips with the calibration value and the attempt limit.
                _handModule.Grip(CommandTask.ActivatedPosition, CommandTask.GripAttempts);

                CommandTask.State = TaskState.Done;
            }
            catch (Exception e)
            {
                HandleError(e);
            }
            finally
            {
                NotifyTaskEnd();
                _handModule.BookedBy = null;
            }
        });
    }
}

/// <summary>
/// Always a Grip task with no recovery position. It adds the calibration value under test and how
/// many grip attempts are allowed before an error.
/// </summary>
public class HandGripperCalibrationTask : GripperTask
{
    /// <summary>
    ///     Initializes a new instance of the <see cref="HandGripperCalibrationTask" /> class.
    /// </summary>
    /// <param name="activatedPosition">The gripper calibration value, </param>
    /// <param name="gripAttempts">The number of grip attempts, until error will raise.</param>
    public HandGripperCalibrationTask(double activatedPosition, byte gripAttempts) : base(GripperTaskType.Grip, null)
    {
        ActivatedPosition = activatedPosition;
        // A byte caps the attempt count at 255.
        GripAttempts = gripAttempts;
    }

    /// <summary>
    ///     The gripper calibration value in mm, e.g. 23.8
    /// </summary>
    public double ActivatedPosition { get; }

    /// <summary>
    ///     Gets the number of grip attempts, until an error is raised.
    /// </summary>
    public byte GripAttempts { get; }
}
