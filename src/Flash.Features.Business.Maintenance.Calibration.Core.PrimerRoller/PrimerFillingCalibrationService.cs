/*
 * Runs and saves the primer's fill arm calibration through the shared primer calibration base. A
 * start snapshots the fill arm's current firmware values as JSON into the task, before the command
 * changes them in the module. The state reports whether a plate is present, whether the module is
 * unclamped, and the run's progress and result. A save writes the run's home offset and travel
 * current into the fill arm firmware settings and returns the snapshot with the new values.
 */
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.MechanicalTeaching;
using Flash.DataModel.Modules;
using Flash.DataModel.Tasks;
using Flash.Features.Business.Maintenance.Calibration.Abstractions;
using Flash.Features.Business.Maintenance.Calibration.Abstractions.Models;
using Flash.Features.Business.Maintenance.Calibration.Core.PrimerRoller.Concrete;
using Flash.Features.Business.Maintenance.Common;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Newtonsoft.Json;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.Motor;

namespace Flash.Features.Business.Maintenance.Calibration.Core.PrimerRoller
{
    /// <inheritdoc cref="IPrimerFillingCalibrationService" />
    public class PrimerFillingCalibrationService : PrimerCalibrationService<PrimerFillingCalibrationCommand, PrimerFillingCalibrationTask>,
        IPrimerFillingCalibrationService
    {
        public PrimerFillingCalibrationService(IHardwareInfo hardwareInfo, ICacheService cacheService,
            IConfigFileSaver configFileSaver, IMaintenanceCommandEvaluator commandEvaluator,
            IMaintenanceCommandContainer commandContainer, ICSWLogger logger)
            : base(hardwareInfo, cacheService, configFileSaver, commandEvaluator, commandContainer, logger)
        {
        }

        public Task<ServiceResponseCode> StartCalibrationAsync(FillingCalibrationSettings settings)
        {
            // The notifier is null here; the before snapshot is serialized when the command is
            // created, so it is taken before the run changes the module.
            return StartAsync(() => new PrimerFillingCalibrationCommand(Module,
                new PrimerFillingCalibrationTask(settings) { Before = JsonConvert.SerializeObject(GetFirmware()) }, null, Logger));
        }

        public PrimerFillingCalibrationState GetCurrentCalibrationState()
        {
            PrimerFillingCalibrationTask task = Task;
            return new PrimerFillingCalibrationState(
                Module.HasPlate(out _) == true,
                Module.CurrentState == PrimerRollerModuleState.Unclamped,
                task?.State == TaskState.Running,
                GetResult(task),
                task?.State);
        }

        public ServiceResponseCode SaveCalibration(out string before, out string after)
        {
            return Save((_, task) =>
            {
                FirmwareSetting firmware = GetFirmware();
                // The offset is cast to short, as for the module call in the command, so the saved
                // value matches what the run set.
                firmware.HomeOffset = (short)task.Settings.Offset;
                firmware.TravelCurrent = task.Settings.MotorTravelCurrent;
                // Before is the snapshot taken at the start, not the firmware values read at save
                // time.
                return (task.Before, JsonConvert.SerializeObject(firmware));
            }, out before, out after);
        }

        public string GetPrimerModuleName()
        {
            return Module.Name;
        }

        /// <summary>
        /// The fill arm's firmware values in the module's settings (the fill arm motor works with the same object).
        /// </summary>
        private FirmwareSetting GetFirmware()
        {
            return CacheService.GetPrimerRollerModuleSettings().FillSetting.AxisSetting[ArmAxes.Axis1].Firmware;
        }
    }
}
