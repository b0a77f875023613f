/*
 * Provides hand and clamper operations shared by calibration flows: homing the hand, gripping and
 * ungripping, and clamping or unclamping modules that have a clamper. Each operation first runs a
 * readiness check through the maintenance command evaluator and returns that check's code when it
 * is not Success. Otherwise it awaits a newly created command and returns its error code. Failures
 * come back as codes rather than exceptions, so callers must test the result.
 */
using Flash.Common.Coordinate;
using Talbetra.Flash.Common.Logger;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.Modules;
using Flash.DataModel.Tasks;
using Flash.Features.Business.HandCalibration.Abstractions;
using Flash.Features.Business.HandCalibration.Core.GripperCalibration.Concrete;
using Flash.Features.Business.Maintenance.Common;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Generic.ClamperCommand;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Generic.HomeModuleCommand;
using Flash.Module.Hand;
using Flash.Module.Hand.Enums;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Flash.Features.Business.HandCalibration.Core
{
    public class HandCalibrationCommonOperationsService : IHandCalibrationCommonOperationsService
    {
        private readonly ICSWLogger _logger;
        private readonly IHandModule _handModule;
        private readonly IMaintenanceCommandEvaluator _commandEvaluator;
        private readonly IList<IModuleWithClamper> _moduleWithClamper;

        public HandCalibrationCommonOperationsService(
            ICSWLogger logger,
            IMaintenanceCommandEvaluator commandEvaluator,
            IHardwareInfo hardwareInfo)
        {
            _logger = logger;
            _commandEvaluator = commandEvaluator;
            // Only the primer roller and the thermocycler modules can be clamped through this
            // service. The primer roller comes first, followed by the thermocyclers in the order
            // the hardware info lists them.
            var moduleWithClamper = new List<IModuleWithClamper>()
            {
                hardwareInfo.PrimerRollerModule
            };
            moduleWithClamper.AddRange(hardwareInfo.ThermoCyclerModules);
            _moduleWithClamper = moduleWithClamper;
            _handModule = hardwareInfo.HandModule;
        }

        public Task<ServiceResponseCode> ClampModuleAsync(string moduleName)
        {
            return RunClamperCommand(moduleName, true);
        }

        public Task<ServiceResponseCode> UnClampModuleAsync(string moduleName)
        {
            return RunClamperCommand(moduleName, false);
        }

        public Task<ServiceResponseCode> UnGripAsync()
        {
            return RunGripperCommand(new GripperTask(GripperTaskType.UnGrip));
        }

        public Task<ServiceResponseCode> GripAsync()
        {
            return RunGripperCommand(new GripperTask(GripperTaskType.Grip));
        }

        /// <summary>
        /// Same as GripAsync, except the given safe position is passed into the GripperTask.
        /// </summary>
        public Task<ServiceResponseCode> GripWithRecoveryAsync(FloatPosition handRecoverySafePosition)
        {
            return RunGripperCommand(new GripperTask(GripperTaskType.Grip, handRecoverySafePosition));
        }

        /// <summary>
        /// Reads the gripper state straight from the hand module, with no readiness check.
        /// </summary>
        public bool IsHandGripped()
        {
            return _handModule.GetGripperPosition() == GripperPosition.Gripped;
        }

        public async Task<ServiceResponseCode> HomeHandAsync()
        {
            var commandProcess = _commandEvaluator.IsHandReady().CheckAndProceed(() =>
            {
                var homeCommand = new HomeModuleCommand(_handModule, _logger);
                // ContinueWith runs whether RunAsync completes or faults, and it yields the
                // command's ErrorCode. An exception from RunAsync is therefore not rethrown here;
                // the caller gets whatever ErrorCode holds at that point.
                return homeCommand.RunAsync().ContinueWith(_ => homeCommand.ErrorCode);
            }, out var checkResult);

            if (checkResult != ServiceResponseCode.Success)
            {
                return checkResult;
            }

            return await commandProcess;
        }

        private async Task<ServiceResponseCode> RunClamperCommand(string moduleName, bool shouldClamp)
        {
            // First throws InvalidOperationException if moduleName is not one of the clamper
            // modules collected in the constructor.
            var selectedModule = _moduleWithClamper.First(m => m.Name == moduleName);
            var commandProcess = _commandEvaluator.IsModuleReady(selectedModule).CheckAndProceed(() =>
            {
                var clamperCommand = new ClamperCommand(selectedModule, shouldClamp, _logger);
                // As with homing, a fault in RunAsync is not rethrown; the clamper command's
                // ErrorCode is returned instead.
                return clamperCommand.RunAsync().ContinueWith(_ => clamperCommand.ErrorCode);
            }, out var checkResult);

            if (checkResult != ServiceResponseCode.Success)
            {
                return checkResult;
            }

            return await commandProcess;
        }

        private async Task<ServiceResponseCode> RunGripperCommand(GripperTask task)
        {
            var commandProcess = _commandEvaluator.IsHandReady().CheckAndProceed(() =>
            {
                var gripCommand = new GripperCommand(_handModule, task, null, _logger);
                return gripCommand.RunAsync();
            }, out var checkResult);

            if (checkResult != ServiceResponseCode.Success)
            {
                return checkResult;
            }

            // Unlike homing and clamping, RunAsync is awaited directly, so its exceptions
            // propagate. The result code is read from the GripperTask afterwards, not from the
            // command.
            await commandProcess;
            return task.ErrorCode;
        }
    }
}
