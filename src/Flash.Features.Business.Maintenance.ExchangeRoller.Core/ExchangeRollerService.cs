/*
 * Drives the operator steps of a primer roller exchange through one ExchangeRollerCommand kept in
 * the maintenance command container. The start step checks the module, creates and stores the
 * command, then homes the roller and unclamps the pressure arm through it. The later steps fetch
 * the same command, clamp the pressure arm directly on the module, and then either move the roller
 * arm to its upper limit or home the roller again, and unclamp once more. Each command stage runs
 * under ModulesLock, which is taken separately per stage. HomePrimerModule clamps if needed,
 * homes, then finishes and abandons the command.
 */
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.Modules;
using Flash.DataModel.Tasks;
using Flash.Features.Business.Maintenance.Common;
using Flash.Features.Business.Maintenance.ExchangeRoller.Abstractions;
using Flash.Module.PrimerRoller;
using Talbetra.Flash.Common.Logger;
using System;
using System.Threading.Tasks;
using static Flash.Common.ServiceResponse.ServiceResponseCodePrimerModuleExtension;

namespace Flash.Features.Business.Maintenance.ExchangeRoller.Core
{
    public class ExchangeRollerService : IExchangeRollerService
    {
        #region Fields

        private readonly IHardwareInfo _hardwareInfo;
        private readonly IPrimerRollerModule _module;
        private readonly IMaintenanceCommandEvaluator _commandEvaluator;
        private readonly IMaintenanceCommandContainer _commandContainer;
        private readonly ICSWLogger _logger;
        #endregion Fields

        #region Constructors

        public ExchangeRollerService(IHardwareInfo hardwareInfo, IMaintenanceCommandContainer commandContainer, IMaintenanceCommandEvaluator commandEvaluator, ICSWLogger logger)
        {
            _hardwareInfo = hardwareInfo;
            _module = hardwareInfo.PrimerRollerModule;
            _commandContainer = commandContainer;
            _commandEvaluator = commandEvaluator;
            _logger = logger;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Every validation failure, such as a plate in the module, is returned as
        /// Failed_MaintenanceCommandNotExists rather than as a more specific code.
        /// </summary>
        public async Task<ServiceResponseCode> StartExchangeRollerProcessAsync()
        {
            ServiceResponseCode rc = ValidateAndCreateCommand();
            ExchangeRollerCommand command = _commandContainer.GetCommand<ExchangeRollerCommand>();

            if ((rc != ServiceResponseCode.Success) || (!(command is ExchangeRollerCommand maintenanceCommand)))
            {
                _logger.LogError($"[{nameof(ExchangeRoller)}] Exchange roller calibration process not started.");
                return ServiceResponseCode.Failed_MaintenanceCommandNotExists;
            }

            // The lock is released between homing and unclamping, so the two stages are not atomic
            // with respect to other lock holders.
            using (await _hardwareInfo.ModulesLock.LockAsync())
            {
                rc = await MoveRollerToFront(command);
            }

            if (rc == ServiceResponseCode.Success)
            {
                using (await _hardwareInfo.ModulesLock.LockAsync())
                {
                    // The command itself also refuses to unclamp unless homing set
                    // StartHomeCompleted.
                    rc = await UnClampPrimerPressureArm(command);
                }
            }

            return rc;
        }

        public async Task<ServiceResponseCode> MoveRollerToBackAsync()
        {
            // The clamp runs before the command lookup and without ModulesLock. The pressure arm
            // is therefore clamped even when the call then returns
            // Failed_MaintenanceCommandNotExists.
            ServiceResponseCode rc = ClampPrimerPressureArm();
            ExchangeRollerCommand command = _commandContainer.GetCommand<ExchangeRollerCommand>();

            if (!(command is ExchangeRollerCommand maintenanceCommand))
            {
                _logger.LogError($"[{nameof(ExchangeRoller)}] Exchange roller calibration process not started.");
                return ServiceResponseCode.Failed_MaintenanceCommandNotExists;
            }

            if (rc == ServiceResponseCode.Success)
            {
                using (await _hardwareInfo.ModulesLock.LockAsync())
                {
                    // Clamping on the module does not reset UnclampPressureArmCompleted, so the
                    // flag left by the start step lets this arm move go ahead.
                    rc = await MoveRollerArmToLimit(command);
                }
            }

            if (rc == ServiceResponseCode.Success)
            {
                using (await _hardwareInfo.ModulesLock.LockAsync())
                {
                    // Unclamping clears its flag and checks StartHomeCompleted again. For example,
                    // after a home at start succeeded, this re-unclamp succeeds.
                    rc = await UnClampPrimerPressureArm(command);
                }
            }

            return rc;
        }

        public async Task<ServiceResponseCode> MoveRollerBackToFrontAsync()
        {
            ServiceResponseCode rc = ClampPrimerPressureArm();
            ExchangeRollerCommand command = _commandContainer.GetCommand<ExchangeRollerCommand>();

            if (!(command is ExchangeRollerCommand maintenanceCommand))
            {
                _logger.LogError($"[{nameof(ExchangeRoller)}] Exchange roller calibration process not started.");
                return ServiceResponseCode.Failed_MaintenanceCommandNotExists;
            }

            if (rc == ServiceResponseCode.Success)
            {
                using (await _hardwareInfo.ModulesLock.LockAsync())
                {
                    // This goes through RunAsync, which books the module again, sends another
                    // start notification and homes the roller.
                    rc = await MoveRollerToFront(command);
                }
            }

            if (rc == ServiceResponseCode.Success)
            {
                using (await _hardwareInfo.ModulesLock.LockAsync())
                {
                    rc = await UnClampPrimerPressureArm(command);
                }
            }

            return rc;
        }

        public ServiceResponseCode HomePrimerModule()
        {
            // The pressure arm is clamped first when the module reports Unclamped, and a failure
            // there stops the home.
            ServiceResponseCode rc = PrepareToHomeModule();
            if (rc != ServiceResponseCode.Success)
            {
                return rc;
            }

            try
            {
                _logger.LogInfo($"[{nameof(ExchangeRoller)}] Home PrimerRoller module");
                // Only ServiceResponseException is caught, so any other exception from Home or the
                // synchronous lock reaches the caller.
                using (_hardwareInfo.ModulesLock.Lock())
                {
                    _module.Home();
                }
            }
            catch (ServiceResponseException ex)
            {
                _logger.LogException($"[{nameof(ExchangeRoller)}] During homing PrimerRoller for roller exchange, exception occur.", ex);
                return ServiceResponseCode.Failed_PrimerRollerModuleOperationFailed;
            }

            // Homing works without an exchange in progress. The command is finished and abandoned
            // only when one is stored.
            ExchangeRollerCommand command = _commandContainer.GetCommand<ExchangeRollerCommand>();

            if (command is ExchangeRollerCommand maintenanceCommand)
            {
                maintenanceCommand.FinishCommand();
                _commandContainer.AbandonCommand<ExchangeRollerCommand>();
            }

            return ServiceResponseCode.Success;
        }

        private ServiceResponseCode ValidateAndCreateCommand()
        {
            ServiceResponseCode rc;

            // The result comes back through the out parameter of CheckAndProceed, which receives
            // CreateCommand as its continuation.
            _commandEvaluator.IsModuleReady(_module)
                             .IsNoPlateInModule(_module)
                             .IsNoOtherCommandRun("PrimerRollerModule", nameof(ExchangeRollerCommand))
                             .CheckAndProceed(CreateCommand, out rc);

            return rc;
        }

        private ServiceResponseCode CreateCommand()
        {
            // A new task starts with all three flags false. The notifier argument is null.
            ExchangeRollerCommand command = new ExchangeRollerCommand(new ExchangeRollerTask(), null, _hardwareInfo, _logger);
            _commandContainer.SetCommand(command);
            return ServiceResponseCode.Success;
        }

        private async Task<ServiceResponseCode> MoveRollerToFront(ExchangeRollerCommand command)
        {
            await command.RunAsync();
            // Only TaskState.Exception counts as a failure here, and in that case the command is
            // abandoned from the container.
            if (command.CommandTask.State == TaskState.Exception)
            {
                _logger.LogError($"[{nameof(ExchangeRoller)}] During homing PrimerRoller for roller exchange, exception occur.");
                _commandContainer.AbandonCommand<ExchangeRollerCommand>();
                return ServiceResponseCode.Failed_PrimerRollerModuleOperationFailed;
            }

            return ServiceResponseCode.Success;
        }

        private ServiceResponseCode PrepareToHomeModule()
        {
            // The module is clamped only in the Unclamped state, and this is done outside
            // ModulesLock. Any other state returns Success without touching the hardware.
            if (_module.CurrentState == PrimerRollerModuleState.Unclamped)
            {
                try
                {
                    _module.Clamp();
                }
                catch (Exception ex)
                {
                    _logger.LogException($"[{nameof(ExchangeRoller)}] During clamping PrimerRoller for roller exchange, exception occur.", ex);
                    return ServiceResponseCode.Failed_PrimerRollerModuleOperationFailed;
                }
            }

            return ServiceResponseCode.Success;
        }

        private async Task<ServiceResponseCode> UnClampPrimerPressureArm(ExchangeRollerCommand command)
        {
            await command.RunUnclampPressureArmAsync();
            if (command.CommandTask.State == TaskState.Exception)
            {
                _logger.LogError($"[{nameof(ExchangeRoller)}] During unclamp PrimerRoller for roller exchange, exception occur.");
                _commandContainer.AbandonCommand<ExchangeRollerCommand>();
                return ServiceResponseCode.Failed_PrimerRollerModuleOperationFailed;
            }

            // An unclamp skipped because homing never completed raises no exception, so the flag
            // is what turns that case into a failure code.
            return command.CommandTask.UnclampPressureArmCompleted ? ServiceResponseCode.Success : ServiceResponseCode.Failed_PrimerRollerModuleOperationFailed;
        }

        private ServiceResponseCode ClampPrimerPressureArm()
        {
            try
            {
                _logger.LogInfo($"[{nameof(ExchangeRoller)}] Home pressure arm.");

                // Any exception, not only ServiceResponseException, is mapped to
                // Failed_PrimerRollerModuleOperationFailed.
                _module.Clamp();
            }
            catch (Exception ex)
            {
                _logger.LogException($"[{nameof(ExchangeRoller)}] During homing PrimerRoller pressure arm for roller exchange, exception occur.", ex);
                return ServiceResponseCode.Failed_PrimerRollerModuleOperationFailed;
            }

            return ServiceResponseCode.Success;
        }

        private async Task<ServiceResponseCode> MoveRollerArmToLimit(ExchangeRollerCommand command)
        {
            await command.RunMoveRollerArmToUpperLimitAsync();
            if (command.CommandTask.State == TaskState.Exception)
            {
                _logger.LogError($"[{nameof(ExchangeRoller)}] During move PrimerRoller roller arm, exception occur.");
                _commandContainer.AbandonCommand<ExchangeRollerCommand>();
                return ServiceResponseCode.Failed_PrimerRollerModuleOperationFailed;
            }

            // A skipped move leaves MoveRollerArmCompleted false, so the flag is what turns that
            // case into a failure code.
            return command.CommandTask.MoveRollerArmCompleted ? ServiceResponseCode.Success : ServiceResponseCode.Failed_PrimerRollerModuleOperationFailed;
        }

        #endregion Methods
    }
}
