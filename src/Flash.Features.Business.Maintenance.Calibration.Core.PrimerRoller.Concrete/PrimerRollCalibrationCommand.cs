/*
 * Defines the roll calibration task, which carries only its settings, and the command that runs it
 * on the primer/roller module. The command logs the force and offset, clamps only when the module
 * reports Unclamped, then prepares, rolls with the task's force as a sequence override, and homes.
 * The base command books the module and turns the outcome into the task's state.
 */
using Flash.DataModel.MechanicalTeaching;
using Flash.DataModel.Modules;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using Flash.Module.Common;
using Flash.Module.PrimerRoller;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.Maintenance.Calibration.Core.PrimerRoller.Concrete
{
    public class PrimerRollCalibrationTask : TaskBase
    {
        public PrimerRollCalibrationTask(RollCalibrationSettings settings)
        {
            Name = nameof(PrimerRollCalibrationTask);
            Settings = settings;
        }

        public RollCalibrationSettings Settings { get; }
    }

    /// <summary>
    /// A roll with the press force of the task: the module clamps (when unclamped), prepares, rolls and homes.
    /// </summary>
    public class PrimerRollCalibrationCommand : PrimerRollerCommand<PrimerRollCalibrationTask>
    {
        public PrimerRollCalibrationCommand(IPrimerRollerModule module, PrimerRollCalibrationTask task,
            ITriggerNotifier notifier, ICSWLogger logger)
            : base(module, task, notifier, logger)
        {
        }

        protected override void Run()
        {
            _logger.LogInfo($"Primer roll calibration: force={CommandTask.Settings.Force}, offset={CommandTask.Settings.Offset}");

            if (Module.CurrentState == PrimerRollerModuleState.Unclamped)
            {
                Module.Clamp();
            }

            Module.PrepareToRoll();
            // Only Force is overridden; the offset in the settings is logged above but is not
            // passed to the roll.
            Module.Roll(new SequenceOverrides { Force = CommandTask.Settings.Force });
            Module.Home();
        }
    }
}
