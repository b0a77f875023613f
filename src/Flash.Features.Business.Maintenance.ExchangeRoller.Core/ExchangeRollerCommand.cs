/*
 * Runs a primer roller exchange in three stages: homing, unclamping the pressure arm, and moving
 * the roller arm to its upper limit, each on a thread-pool task. Flags on ExchangeRollerTask link
 * the stages, since unclamping acts only after homing set StartHomeCompleted and the arm move only
 * after UnclampPressureArmCompleted is set. Any exception goes to HandleError and clears the
 * module's BookedBy. FinishCommand clears BookedBy, marks the task Finished and notifies its end.
 */
using Flash.DataModel.Modules;
using Flash.DataModel.Tasks;
using Flash.Features.Business.Maintenance.ExchangeRoller.Abstractions;
using Flash.Features.Business.PlateProcessing.Operator.Commands;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Talbetra.Flash.Common.Logger;
using System;
using System.Threading.Tasks;

namespace Flash.Features.Business.Maintenance.ExchangeRoller.Core
{
    /// <summary>
    /// Each flag is set to true only after its hardware call returns without throwing.
    /// </summary>
    public class ExchangeRollerTask : TaskBase
    {
        public bool StartHomeCompleted { get; set; }
        public bool UnclampPressureArmCompleted { get; set; }
        public bool MoveRollerArmCompleted { get; set; }
    }

    public class ExchangeRollerCommand : CommandBase<ExchangeRollerTask, ITriggerNotifier>, ICommand
    {
        #region Fields

        private readonly IExchangeRollerModule _primerRollerModule;
        private readonly string _logPrefix = "Primer Roller exchange roll:";

        #endregion Fields

        public ExchangeRollerCommand(ExchangeRollerTask task, ITriggerNotifier notifier, IHardwareInfo hardwareInfo, ICSWLogger logger) :
            base(task, notifier, logger)
        {
            // The module is read once here, and every stage of this command acts on that same
            // instance.
            _primerRollerModule = hardwareInfo.PrimerRollerModule;
        }

        #region Methods

        public Task RunAsync()
        {
            return StartExchangeRollerCalibration();
        }

        public Task RunMoveRollerArmToUpperLimitAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    _logger.LogInfo($"{_logPrefix} move roller arm to upper limit requested");

                    // The flag is cleared first, so a skipped or failed attempt leaves it false,
                    // and the caller reads that as failure.
                    CommandTask.MoveRollerArmCompleted = false;

                    // Without a completed unclamp the move is skipped without an exception, so the
                    // task ends normally and the flag stays false.
                    if (CommandTask.UnclampPressureArmCompleted == true)
                    {
                        _primerRollerModule.MoveRollerArmToUpperLimit();
                        CommandTask.MoveRollerArmCompleted = true;
                    }
                }
                catch (Exception ex)
                {
                    HandleError(ex);
                    _primerRollerModule.BookedBy = null;
                }
            });
        }

        public Task RunUnclampPressureArmAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    _logger.LogInfo($"{_logPrefix} unclamp pressure arm requested");

                    CommandTask.UnclampPressureArmCompleted = false;

                    // When homing has not completed, the unclamp is skipped and no exception is
                    // raised.
                    if (CommandTask.StartHomeCompleted == true)
                    {
                        _primerRollerModule.UnclampPressureArm();
                        CommandTask.UnclampPressureArmCompleted = true;
                    }
                }
                catch (Exception ex)
                {
                    HandleError(ex);
                    _primerRollerModule.BookedBy = null;
                }
            });
        }

        public void FinishCommand()
        {
            _logger.LogInfo($"{_logPrefix} end requested");
            _primerRollerModule.BookedBy = null;
            CommandTask.State = TaskState.Finished;
            NotifyTaskEnd();
        }

        /// <summary>
        /// StartHomeCompleted is set only on success and never cleared here, so a value of true
        /// from an earlier home stays in place if a later Home throws.
        /// </summary>
        private Task StartExchangeRollerCalibration()
        {
            // Booking and the start notification happen on the calling thread before the task is
            // queued, so both are in place when RunAsync returns.
            _primerRollerModule.BookedBy = this;
            NotifyTaskStart();

            return Task.Run(() =>
            {
                try
                {
                    _logger.LogInfo($"{_logPrefix} start requested");

                    _primerRollerModule.Home();
                    CommandTask.StartHomeCompleted = true;
                }
                catch (Exception ex)
                {
                    HandleError(ex);
                    _primerRollerModule.BookedBy = null;
                }
            });
        }

        #endregion Methods
    }
}
