/*
 * Runs and saves the primer's roll calibration through the shared primer calibration base. A start
 * creates a roll command from the given settings. The state reports only whether the run is going,
 * its result and its task state. A save replaces the module settings' roll calibration with the
 * settings of the finished run and returns the old and new values as JSON.
 */
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.MechanicalTeaching;
using Flash.DataModel.Tasks;
using Flash.Features.Business.Maintenance.Calibration.Abstractions;
using Flash.Features.Business.Maintenance.Calibration.Abstractions.Models;
using Flash.Features.Business.Maintenance.Calibration.Core.PrimerRoller.Concrete;
using Flash.Features.Business.Maintenance.Common;
using Flash.Storages.Cache.Abstractions;
using Newtonsoft.Json;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.Maintenance.Calibration.Core.PrimerRoller
{
    /// <inheritdoc cref="IPrimerRollCalibrationService" />
    public class PrimerRollCalibrationService : PrimerCalibrationService<PrimerRollCalibrationCommand, PrimerRollCalibrationTask>,
        IPrimerRollCalibrationService
    {
        public PrimerRollCalibrationService(IHardwareInfo hardwareInfo, ICacheService cacheService,
            IConfigFileSaver configFileSaver, IMaintenanceCommandEvaluator commandEvaluator,
            IMaintenanceCommandContainer commandContainer, ICSWLogger logger)
            : base(hardwareInfo, cacheService, configFileSaver, commandEvaluator, commandContainer, logger)
        {
        }

        public Task<ServiceResponseCode> StartCalibrationAsync(RollCalibrationSettings settings)
        {
            return StartAsync(() => new PrimerRollCalibrationCommand(Module, new PrimerRollCalibrationTask(settings), null, Logger));
        }

        public PrimerRollCalibrationState GetCurrentCalibrationState()
        {
            PrimerRollCalibrationTask task = Task;
            return new PrimerRollCalibrationState(task?.State == TaskState.Running, GetResult(task), task?.State);
        }

        public ServiceResponseCode SaveCalibration(out string before, out string after)
        {
            return Save((settings, task) =>
            {
                // The old values are serialized before the assignment below replaces them, which
                // gives the before text.
                string saved = JsonConvert.SerializeObject(settings.RollCalibration);
                // The whole settings of the run replace the stored ones, offset included, though
                // the roll itself used only the force.
                settings.RollCalibration = task.Settings;
                return (saved, JsonConvert.SerializeObject(settings.RollCalibration));
            }, out before, out after);
        }
    }
}
