using System;
using System.Threading.Tasks;
using Flash.DataModel.MechanicalTeaching;
using Flash.DataModel.Modules;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Operator.Commands;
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
    public class PrimerRollCalibrationCommand : CommandBase<PrimerRollCalibrationTask, ITriggerNotifier>, ICommand
    {
        private readonly IPrimerRollerModule _module;

        public PrimerRollCalibrationCommand(IPrimerRollerModule module, PrimerRollCalibrationTask task,
            ITriggerNotifier notifier, ICSWLogger logger)
            : base(task, notifier, logger)
        {
            _module = module;
        }

        public Task RunAsync()
        {
            _module.BookedBy = this;
            NotifyTaskStart();

            return Task.Run(() =>
            {
                try
                {
                    _logger.LogInfo($"Primer roll calibration: force={CommandTask.Settings.Force}, offset={CommandTask.Settings.Offset}");

                    if (_module.CurrentState == PrimerRollerModuleState.Unclamped)
                    {
                        _module.Clamp();
                    }

                    _module.PrepareToRoll();
                    _module.Roll(new SequenceOverrides { Force = CommandTask.Settings.Force });
                    _module.Home();

                    CommandTask.State = TaskState.Done;
                }
                catch (Exception e)
                {
                    HandleError(e);
                }
                finally
                {
                    NotifyTaskEnd();
                    _module.BookedBy = null;
                }
            });
        }
    }
}
