using System;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Configuration;
using Flash.DataModel.MechanicalTeaching;
using Flash.DataModel.Modules;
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
using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.Motor;

namespace Flash.Features.Business.Maintenance.Calibration.Core.PrimerRoller
{
    /// <inheritdoc />
    public class PrimerFillingCalibrationService : IPrimerFillingCalibrationService
    {
        private readonly IPrimerRollerModule _module;
        private readonly ICacheService _cacheService;
        private readonly IConfigFileSaver _configFileSaver;
        private readonly IMaintenanceCommandEvaluator _commandEvaluator;
        private readonly IMaintenanceCommandContainer _commandContainer;
        private readonly ICSWLogger _logger;

        public PrimerFillingCalibrationService(IHardwareInfo hardwareInfo, ICacheService cacheService,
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

        public async Task<ServiceResponseCode> StartCalibrationAsync(FillingCalibrationSettings settings)
        {
            PrimerCalibration.AbandonFinished<PrimerFillingCalibrationCommand>(_commandContainer, c => c.CommandTask);

            PrimerFillingCalibrationCommand command = _commandEvaluator
                .IsModuleReady(_module)
                .IsAnyPlateInModule(_module)
                .IsNoOtherCommandRun(_module.Name, nameof(PrimerFillingCalibrationCommand))
                .CheckAndProceed(() => _commandContainer.SetCommand(
                    new PrimerFillingCalibrationCommand(_module,
                        new PrimerFillingCalibrationTask(settings) { Before = JsonConvert.SerializeObject(GetFirmware()) }, null, _logger)),
                    out ServiceResponseCode code);
            if (code != ServiceResponseCode.Success)
            {
                _logger.LogWarn($"Primer filling calibration not started: {code}");
                return code;
            }

            await command.RunAsync();
            return PrimerCalibration.GetResult(command.CommandTask) ?? ServiceResponseCode.Success;
        }

        public PrimerFillingCalibrationState GetCurrentCalibrationState()
        {
            TaskBase task = _commandContainer.GetCommand<PrimerFillingCalibrationCommand>()?.CommandTask;
            return new PrimerFillingCalibrationState(
                _module.HasPlate(out _) == true,
                _module.CurrentState == PrimerRollerModuleState.Unclamped,
                task?.State == TaskState.Running,
                PrimerCalibration.GetResult(task),
                task?.State);
        }

        public ServiceResponseCode SaveCalibration(out string before, out string after)
        {
            before = null;
            after = null;
            PrimerFillingCalibrationCommand command = _commandContainer.GetCommand<PrimerFillingCalibrationCommand>();
            if (command?.CommandTask.State != TaskState.Done)
            {
                return ServiceResponseCode.NoCalibrationInProgress;
            }

            PrimerRollerModuleSettings settings = _cacheService.GetPrimerRollerModuleSettings();
            FirmwareSetting firmware = GetFirmware();
            before = command.CommandTask.Before;
            firmware.HomeOffset = (short)command.CommandTask.Settings.Offset;
            firmware.TravelCurrent = command.CommandTask.Settings.MotorTravelCurrent;
            after = JsonConvert.SerializeObject(firmware);

            ServiceResponseCode code = PrimerCalibration.Save(_configFileSaver, settings, _logger);
            if (code == ServiceResponseCode.Success)
            {
                _commandContainer.AbandonCommand<PrimerFillingCalibrationCommand>();
            }

            return code;
        }

        public string GetPrimerModuleName()
        {
            return _module.Name;
        }

        /// <summary>
        /// The fill arm's firmware values in the module's settings (the fill arm motor works with the same object).
        /// </summary>
        private FirmwareSetting GetFirmware()
        {
            return _cacheService.GetPrimerRollerModuleSettings().FillSetting.AxisSetting[ArmAxes.Axis1].Firmware;
        }
    }

    /// <summary>
    /// What the primer's filling and roll calibrations share.
    /// </summary>
    internal static class PrimerCalibration
    {
        /// <summary>
        /// The outcome of a calibration run: null while it runs (or when none ran), Success when done, else its error.
        /// </summary>
        public static ServiceResponseCode? GetResult(TaskBase task)
        {
            return task?.State switch
            {
                null or TaskState.Running => null,
                TaskState.Done => ServiceResponseCode.Success,
                _ => task.ErrorCode
            };
        }

        /// <summary>
        /// A finished run, kept for its state and its save, gives way to a new run.
        /// </summary>
        public static void AbandonFinished<T>(IMaintenanceCommandContainer container, Func<T, TaskBase> task)
            where T : class, ICommand
        {
            T command = container.GetCommand<T>();
            if (command is not null && task(command).State != TaskState.Running)
            {
                container.AbandonCommand<T>();
            }
        }

        public static ServiceResponseCode Save(IConfigFileSaver configFileSaver, PrimerRollerModuleSettings settings,
            ICSWLogger logger)
        {
            try
            {
                configFileSaver.Save(settings, ConfigCacheKey.PrimerRollerModuleSettings);
                return ServiceResponseCode.Success;
            }
            catch (Exception e)
            {
                logger.LogException("Primer calibration: the module settings could not be saved", e);
                return ServiceResponseCode.ConfigurationException;
            }
        }
    }
}
