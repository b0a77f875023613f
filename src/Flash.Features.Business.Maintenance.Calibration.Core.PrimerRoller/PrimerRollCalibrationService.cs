using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Configuration;
using Flash.DataModel.MechanicalTeaching;
using Flash.DataModel.Tasks;
using Flash.Features.Business.Maintenance.Calibration.Abstractions;
using Flash.Features.Business.Maintenance.Calibration.Abstractions.Models;
using Flash.Features.Business.Maintenance.Calibration.Core.PrimerRoller.Concrete;
using Flash.Features.Business.Maintenance.Common;
using Flash.Module.PrimerRoller;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Newtonsoft.Json;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.Maintenance.Calibration.Core.PrimerRoller
{
    /// <inheritdoc />
    public class PrimerRollCalibrationService : IPrimerRollCalibrationService
    {
        private readonly IPrimerRollerModule _module;
        private readonly ICacheService _cacheService;
        private readonly IConfigFileSaver _configFileSaver;
        private readonly IMaintenanceCommandEvaluator _commandEvaluator;
        private readonly IMaintenanceCommandContainer _commandContainer;
        private readonly ICSWLogger _logger;

        public PrimerRollCalibrationService(IHardwareInfo hardwareInfo, ICacheService cacheService,
            IConfigFileSaver configFileSaver, IMaintenanceCommandEvaluator commandEvaluator,
            IMaintenanceCommandContainer commandContainer, ICSWLogger logger)
        {
            _module = hardwareInfo.PrimerRollerModule;
            _cacheService = cacheService;
            _configFileSaver = configFileSaver;
            _commandEvaluator = commandEvaluator;
            _commandContainer = commandContainer;
            _logger = logger;
        }

        public async Task<ServiceResponseCode> StartCalibrationAsync(RollCalibrationSettings settings)
        {
            PrimerCalibration.AbandonFinished<PrimerRollCalibrationCommand>(_commandContainer, c => c.CommandTask);

            PrimerRollCalibrationCommand command = _commandEvaluator
                .IsModuleReady(_module)
                .IsAnyPlateInModule(_module)
                .IsNoOtherCommandRun(_module.Name, nameof(PrimerRollCalibrationCommand))
                .CheckAndProceed(() => _commandContainer.SetCommand(
                    new PrimerRollCalibrationCommand(_module, new PrimerRollCalibrationTask(settings), null, _logger)),
                    out ServiceResponseCode code);
            if (code != ServiceResponseCode.Success)
            {
                _logger.LogWarn($"Primer roll calibration not started: {code}");
                return code;
            }

            await command.RunAsync();
            return PrimerCalibration.GetResult(command.CommandTask) ?? ServiceResponseCode.Success;
        }

        public PrimerRollCalibrationState GetCurrentCalibrationState()
        {
            TaskBase task = _commandContainer.GetCommand<PrimerRollCalibrationCommand>()?.CommandTask;
            return new PrimerRollCalibrationState(task?.State == TaskState.Running, PrimerCalibration.GetResult(task), task?.State);
        }

        public ServiceResponseCode SaveCalibration(out string before, out string after)
        {
            before = null;
            after = null;
            PrimerRollCalibrationCommand command = _commandContainer.GetCommand<PrimerRollCalibrationCommand>();
            if (command?.CommandTask.State != TaskState.Done)
            {
                return ServiceResponseCode.NoCalibrationInProgress;
            }

            PrimerRollerModuleSettings settings = _cacheService.GetPrimerRollerModuleSettings();
            before = JsonConvert.SerializeObject(settings.RollCalibration);
            settings.RollCalibration = command.CommandTask.Settings;
            after = JsonConvert.SerializeObject(settings.RollCalibration);

            ServiceResponseCode code = PrimerCalibration.Save(_configFileSaver, settings, _logger);
            if (code == ServiceResponseCode.Success)
            {
                _commandContainer.AbandonCommand<PrimerRollCalibrationCommand>();
            }

            return code;
        }
    }
}
