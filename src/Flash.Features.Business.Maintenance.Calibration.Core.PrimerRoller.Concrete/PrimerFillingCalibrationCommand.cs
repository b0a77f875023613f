using Flash.DataModel.MechanicalTeaching;
using Flash.DataModel.Modules;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using Flash.Module.PrimerRoller;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Motor;

namespace Flash.Features.Business.Maintenance.Calibration.Core.PrimerRoller.Concrete
{
    public class PrimerFillingCalibrationTask : TaskBase
    {
        public PrimerFillingCalibrationTask(FillingCalibrationSettings settings)
        {
            Name = nameof(PrimerFillingCalibrationTask);
            Settings = settings;
        }

        public FillingCalibrationSettings Settings { get; }

        /// <summary>
        /// The fill arm's saved firmware values before the run (the run changes them in the module).
        /// </summary>
        public string Before { get; init; }
    }

    /// <summary>
    /// A fill of the plate in the unclamped primer with the fill arm home offset and travel current of the task:
    /// the offset is set (the fill arm homes), the plate is clamped, the travel current is set, the fill arm moves to
    /// the destination, and the module homes.
    /// </summary>
    public class PrimerFillingCalibrationCommand : PrimerRollerCommand<PrimerFillingCalibrationTask>
    {
        public PrimerFillingCalibrationCommand(IPrimerRollerModule module, PrimerFillingCalibrationTask task,
            ITriggerNotifier notifier, ICSWLogger logger)
            : base(module, task, notifier, logger)
        {
        }

        protected override void Run()
        {
            FillingCalibrationSettings settings = CommandTask.Settings;
            _logger.LogInfo($"Primer filling calibration: offset={settings.Offset}, travel current={settings.MotorTravelCurrent}, " +
                            $"destination={settings.Destination}");

            Module.SetFillArmHomeOffset((short)settings.Offset);
            Module.Clamp();
            Module.SetFillArmTravelCurrent(settings.MotorTravelCurrent);
            Module.FillCalibration(new FlashMotorTarget
            {
                Position = settings.Destination,
                Velocity = settings.Velocity,
                Acceleration = settings.Acceleration
            });
            Module.Home();
        }
    }
}
