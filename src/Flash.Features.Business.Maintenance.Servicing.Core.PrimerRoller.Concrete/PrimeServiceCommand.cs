/*
 * Defines the task that carries a velocity profile and the primer/roller command that runs it.
 * PrimerRollerServicingService builds a PrimeServiceTask around the profile found for the plate
 * and wraps it in a PrimeServiceCommand. The command's Run then reads the profile back from
 * CommandTask to drive the module.
 */
using System.Linq;
using Flash.DataModel.Microplate;
using Flash.DataModel.Modules;
using Flash.DataModel.Tasks;
using Flash.Features.Business.Maintenance.Calibration.Core.PrimerRoller.Concrete;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using Flash.Module.PrimerRoller;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.Maintenance.Servicing.Core.PrimerRoller.Concrete
{
    public class PrimeServiceTask : TaskBase
    {
        public PrimeServiceTask(VelocityProfile velocityProfile)
        {
            Name = nameof(PrimeServiceTask);
            VelocityProfile = velocityProfile;
        }

        public VelocityProfile VelocityProfile { get; }
    }

    /// <summary>
    /// Primes the plate in the primer/roller with a velocity profile: the module clamps (when unclamped), prepares,
    /// fills along the profile's waypoints (if it has any), rolls and homes.
    /// </summary>
    public class PrimeServiceCommand : PrimerRollerCommand<PrimeServiceTask>
    {
        public PrimeServiceCommand(IPrimerRollerModule module, PrimeServiceTask task, ITriggerNotifier notifier,
            ICSWLogger logger)
            : base(module, task, notifier, logger)
        {
        }

        protected override void Run()
        {
            VelocityProfile profile = CommandTask.VelocityProfile;
            _logger.LogInfo($"Prime servicing with velocity profile {profile.Uuid} ({profile.Name})");

            // The module clamps only from the Unclamped state. In any other state it is taken as
            // it stands, and PrepareToRoll follows directly.
            if (Module.CurrentState == PrimerRollerModuleState.Unclamped)
            {
                Module.Clamp();
            }

            Module.PrepareToRoll();
            // The null-conditional compared with true skips Fill both when Waypoints is null and
            // when it is empty.
            if (profile.Waypoints?.Any() == true)
            {
                Module.Fill(profile.Waypoints.ToArray());
            }

            Module.Roll();
            Module.Home();
        }
    }
}
