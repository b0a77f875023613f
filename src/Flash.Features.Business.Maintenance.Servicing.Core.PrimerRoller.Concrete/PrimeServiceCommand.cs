using System;
using System.Linq;
using System.Threading.Tasks;
using Flash.DataModel.Microplate;
using Flash.DataModel.Modules;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Operator.Commands;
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
    public class PrimeServiceCommand : CommandBase<PrimeServiceTask, ITriggerNotifier>, ICommand
    {
        private readonly IPrimerRollerModule _module;

        public PrimeServiceCommand(IPrimerRollerModule module, PrimeServiceTask task, ITriggerNotifier notifier,
            ICSWLogger logger)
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
                    VelocityProfile profile = CommandTask.VelocityProfile;
                    _logger.LogInfo($"Prime servicing with velocity profile {profile.Uuid} ({profile.Name})");

                    if (_module.CurrentState == PrimerRollerModuleState.Unclamped)
                    {
                        _module.Clamp();
                    }

                    _module.PrepareToRoll();
                    if (profile.Waypoints?.Any() == true)
                    {
                        _module.Fill(profile.Waypoints.ToArray());
                    }

                    _module.Roll();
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
