using System;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Configuration;
using Flash.DataModel.Tasks;
using Flash.Features.Business.Maintenance.Calibration.Core.PrimerRoller.Concrete;
using Flash.Features.Business.Maintenance.Common;
using Flash.Module.PrimerRoller;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.Maintenance.Calibration.Core.PrimerRoller
{
    /// <summary>
    /// What the primer's filling and roll calibrations share: a run on the plate in the primer, kept in the
    /// maintenance container for its state until it is saved into the module's settings or gives way to a new run.
    /// </summary>
    public abstract class PrimerCalibrationService<TCommand, TTask>
        where TCommand : PrimerRollerCommand<TTask>
        where TTask : TaskBase
    {
        protected PrimerCalibrationService(IHardwareInfo hardwareInfo, ICacheService cacheService,
            IConfigFileSaver configFileSaver, IMaintenanceCommandEvaluator commandEvaluator,
            IMaintenanceCommandContainer commandContainer, ICSWLogger logger)
        {
            Module = hardwareInfo.PrimerRollerModule;
            CacheService = cacheService;
            ConfigFileSaver = configFileSaver;
            CommandEvaluator = commandEvaluator;
            CommandContainer = commandContainer;
            Logger = logger;
        }

        protected IPrimerRollerModule Module { get; }

        protected ICacheService CacheService { get; }

        protected IConfigFileSaver ConfigFileSaver { get; }

        protected IMaintenanceCommandEvaluator CommandEvaluator { get; }

        protected IMaintenanceCommandContainer CommandContainer { get; }

        protected ICSWLogger Logger { get; }

        /// <summary>
        /// The task of the last run (null when none ran or it was saved).
        /// </summary>
        protected TTask Task => CommandContainer.GetCommand<TCommand>()?.CommandTask;

        /// <summary>
        /// The outcome of a run: null while it runs (or when none ran), Success when done, else its error.
        /// </summary>
        protected static ServiceResponseCode? GetResult(TaskBase task)
        {
            return task?.State switch
            {
                null or TaskState.Running => null,
                TaskState.Done => ServiceResponseCode.Success,
                _ => task.ErrorCode
            };
        }

        /// <summary>
        /// Runs a new calibration on the plate in the ready primer; a finished run gives way to it.
        /// </summary>
        protected async Task<ServiceResponseCode> StartAsync(Func<TCommand> createCommand)
        {
            if (Task is { State: not TaskState.Running })
            {
                CommandContainer.AbandonCommand<TCommand>();
            }

            TCommand command = CommandEvaluator
                .IsModuleReady(Module)
                .IsAnyPlateInModule(Module)
                .IsNoOtherCommandRun(Module.Name, typeof(TCommand).Name)
                .CheckAndProceed(() => CommandContainer.SetCommand(createCommand()), out ServiceResponseCode code);
            if (code != ServiceResponseCode.Success)
            {
                Logger.LogWarn($"{typeof(TCommand).Name} not started: {code}");
                return code;
            }

            await command.RunAsync();
            return GetResult(command.CommandTask) ?? ServiceResponseCode.Success;
        }

        /// <summary>
        /// Writes the values of the last finished run into the module's settings (<paramref name="apply"/> sets them
        /// and gives the saved values before and after).
        /// </summary>
        protected ServiceResponseCode Save(Func<PrimerRollerModuleSettings, TTask, (string Before, string After)> apply,
            out string before, out string after)
        {
            before = null;
            after = null;
            TTask task = Task;
            if (task?.State != TaskState.Done)
            {
                return ServiceResponseCode.NoCalibrationInProgress;
            }

            PrimerRollerModuleSettings settings = CacheService.GetPrimerRollerModuleSettings();
            (before, after) = apply(settings, task);
            try
            {
                ConfigFileSaver.Save(settings, ConfigCacheKey.PrimerRollerModuleSettings);
            }
            catch (Exception e)
            {
                Logger.LogException("Primer calibration: the module settings could not be saved", e);
                return ServiceResponseCode.ConfigurationException;
            }

            CommandContainer.AbandonCommand<TCommand>();
            return ServiceResponseCode.Success;
        }
    }
}
