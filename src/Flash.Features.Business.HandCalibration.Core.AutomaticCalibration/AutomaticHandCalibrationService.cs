/*
 * Starts automatic hand calibration against a drawer slot, the primer roller or a named
 * thermocycler, and lets callers cancel it, read its progress and collect its result. Each start
 * method checks that the modules are healthy and free. Under the hardware module lock it refuses
 * to start if a calibration command is already registered in the maintenance command container. It
 * then builds an AutomaticHandCalibrationCommand from cached sequence template, teaching settings,
 * teaching offset and plate reference settings for the target module type, registers it and starts
 * it. The container is the shared state: the cancel, result and state methods all read the
 * registered command from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Flash.Common.ServiceResponse;
using Flash.Configuration.Sequence;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Features.Business.HandCalibration.Abstractions.AutomaticCalibration;
using Flash.Features.Business.HandCalibration.Abstractions.Models;
using Flash.Features.Business.HandCalibration.Core.AutomaticCalibration.Concrete;
using Flash.Features.Business.InternalReporting.Abstractions;
using Flash.Features.Business.Maintenance.Common;
using Flash.Features.LowLevel.InstrumentBuilder.Abstractions;
using Flash.Module.Drawer;
using Flash.Module.Hand;
using Flash.Module.PrimerRoller;
using Flash.Module.Thermocycler;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Talbetra.Flash.Common.Logger;
using DataModel = Flash.DataModel;
using ModuleType = Flash.DataModel.Modules.ModuleType;

namespace Flash.Features.Business.HandCalibration.Core.AutomaticCalibration
{
    /// <summary>
    /// A service that calibrates Hand to each modules
    /// </summary>
    public class AutomaticHandCalibrationService : IAutomaticHandCalibrationService
    {
        private readonly IGripperCalibrationProgressNotifier _griperCalibrationProgress;
        private readonly IMaintenanceCommandContainer _commandContainer;
        private readonly IHardwareInfo _hardwareInfo;
        private readonly ICacheService _cacheService;
        private readonly ICSWLogger _logger;
        private readonly IHandModule _handModule;
        private readonly IDrawerModule[] _drawerModules;
        private readonly ITCModule[] _thermoCyclerModules;
        private readonly IPrimerRollerModule _primerRollerModule;

        /// <summary>
        /// Module references are taken once from the instrument modules here; the drawer and
        /// thermocycler arrays are later searched by name in the start methods.
        /// </summary>
        public AutomaticHandCalibrationService(IInstrumentModules modules, IHardwareInfo hardwareInfo, ICSWLogger logger, ICacheService cacheService, IGripperCalibrationProgressNotifier griperCalibrationProgress, IMaintenanceCommandContainer commandContainer)
        {
            _hardwareInfo = hardwareInfo;
            _logger = logger;
            _cacheService = cacheService;
            _griperCalibrationProgress = griperCalibrationProgress;
            _commandContainer = commandContainer;
            _primerRollerModule = modules.PrimerRoller;
            _handModule = modules.Hand;
            _drawerModules = modules.Drawers;
            _thermoCyclerModules = modules.TCModules;
        }

        /// <summary>
        /// Single throws if no drawer has this name or if more than one does, before any lock is
        /// taken; in this method the health check also runs before the lock.
        /// </summary>
        public ServiceResponseCode CalibrateHandToDrawer(string moduleName, int slot)
        {
            var drawer = _drawerModules.Single(drawer => drawer.Name == moduleName);

            if (!ValidationHelper.AreModulesHealthy(new DataModel.Modules.IModule[] { _handModule, drawer }, out var response)) return response;

            // The lock is held until the method returns, so the running-command check, the busy
            // checks and SetCommand happen together and two callers cannot both register a
            // calibration.
            using var _ = _hardwareInfo.ModulesLock.Lock();
            var currentCommand = _commandContainer.GetCommand<AutomaticHandCalibrationCommand>();
            // Only one calibration command may exist at a time, whatever its target, so a drawer
            // run also blocks primer and cycler runs.
            if (currentCommand is not null) return ServiceResponseCode.CommandInProgress;

            // The drawer must be unbooked and in the IdleRetracted state, and the hand must be
            // free; any failure gives ModuleBooked rather than a more specific code.
            if (drawer.Booked || drawer.CurrentState != DataModel.Modules.DrawerModuleState.IdleRetracted || !_handModule.Free) return ServiceResponseCode.ModuleBooked;

            var task = new HandToCalibrationTask(new DataModel.Plates.PlatePositionAtDrawer(drawer, slot), true);
            // Sequence template and plate reference settings are chosen by module type, while
            // teaching settings are looked up by the task's target name.
            var calibrationCommand = new AutomaticHandCalibrationCommand(_handModule, task, _griperCalibrationProgress,
                _cacheService.GetHandSequenceTemplate(ModuleType.Drawer),
                _cacheService.GetHandTeachingSettings(task.TargetName),
                _cacheService.GetHandTeachingOffset(),
                _cacheService.GetPlateReferenceSettings(ModuleType.Drawer),
                _hardwareInfo.InstrumentSettings.Type,
                _logger);
            _commandContainer.SetCommand(calibrationCommand);
            // Ok only means the command was registered and started; its outcome is read later
            // through GetCurrentState and GetHandToModuleCalibrationResult.
            calibrationCommand.RunAsync();
            return ServiceResponseCode.Ok;
        }

        public ServiceResponseCode CalibrateHandToPrimer()
        {
            using var _ = _hardwareInfo.ModulesLock.Lock();
            var currentCommand = _commandContainer.GetCommand<AutomaticHandCalibrationCommand>();
            if (currentCommand is not null) return ServiceResponseCode.CommandInProgress;

            if (!ValidationHelper.AreModulesHealthy(new DataModel.Modules.IModule[] { _handModule, _primerRollerModule }, out var response)) return response;

            if (_primerRollerModule.Booked || !_handModule.Free) return ServiceResponseCode.ModuleBooked;

            var task = new HandToCalibrationTask(new DataModel.Plates.PlatePosition(_primerRollerModule), true);
            var calibrationCommand = new AutomaticHandCalibrationCommand(_handModule, task, _griperCalibrationProgress, _cacheService.GetHandSequenceTemplate(ModuleType.PrimerRoller),
                _cacheService.GetHandTeachingSettings(task.TargetName),
                _cacheService.GetHandTeachingOffset(),
                _cacheService.GetPlateReferenceSettings(ModuleType.PrimerRoller),
                _hardwareInfo.InstrumentSettings.Type,
                _logger);
            _commandContainer.SetCommand(calibrationCommand);
            calibrationCommand.RunAsync();
            return ServiceResponseCode.Ok;
        }

        public ServiceResponseCode CalibrateHandToCycler(string moduleName)
        {
            // First throws when no thermocycler has this name; if several share a name, the first
            // in the array is used.
            var tcModule = _thermoCyclerModules.First(e => e.Name == moduleName);

            using var _ = _hardwareInfo.ModulesLock.Lock();
            var currentCommand = _commandContainer.GetCommand<AutomaticHandCalibrationCommand>();
            if (currentCommand is not null) return ServiceResponseCode.CommandInProgress;

            if (!ValidationHelper.AreModulesHealthy(new DataModel.Modules.IModule[] { _handModule, tcModule }, out var response)) return response;

            if (tcModule.Booked || !_handModule.Free) return ServiceResponseCode.ModuleBooked;

            var task = new HandToCalibrationTask(new DataModel.Plates.PlatePosition(tcModule), true);
            var calibrationCommand = new AutomaticHandCalibrationCommand(_handModule, task, _griperCalibrationProgress, _cacheService.GetHandSequenceTemplate(ModuleType.ThermoCycler),
                _cacheService.GetHandTeachingSettings(task.TargetName),
                _cacheService.GetHandTeachingOffset(),
                _cacheService.GetPlateReferenceSettings(ModuleType.ThermoCycler),
                _hardwareInfo.InstrumentSettings.Type,
                _logger);
            _commandContainer.SetCommand(calibrationCommand);
            calibrationCommand.RunAsync();
            return ServiceResponseCode.Ok;
        }

        /// <summary>
        /// Works with no command registered: Abort is skipped by the null check, and the container
        /// is still told to abandon any calibration command.
        /// </summary>
        public void CancelHandToModuleCalibration()
        {
            var command = _commandContainer.GetCommand<AutomaticHandCalibrationCommand>();
            command?.Abort();
            _commandContainer.AbandonCommand<AutomaticHandCalibrationCommand>();
        }

        /// <summary>
        /// Returns null when no command is registered or its result has no sequences yet; once
        /// sequences are present the command is abandoned, so the next call returns null.
        /// </summary>
        public IDictionary<SequenceCacheKey, ModuleSequence>? GetHandToModuleCalibrationResult()
        {
            var command = _commandContainer.GetCommand<AutomaticHandCalibrationCommand>();
            if (command is null) return null;

            var result = command.GetResult();
            if (result?.Sequences != null)
                _commandContainer.AbandonCommand<AutomaticHandCalibrationCommand>();
            return result?.Sequences;
        }

        /// <summary>
        /// The list holds at most one entry, for the registered command, and is empty when none
        /// exists.
        /// </summary>
        public IList<GripperCalibrationState> GetCurrentState()
        {
            var result = new List<GripperCalibrationState>();
            var currentCommand = _commandContainer.GetCommand<AutomaticHandCalibrationCommand>();

            if (currentCommand is not null)
            {
                // A drawer target adds the drawer slot to the state; every other target reports
                // only module name, calibrated axis and the task's error code.
                var gripperState = currentCommand.CurrentTask.TargetCalibration is DataModel.Plates.PlatePositionAtDrawer drawerModuleTarget
                    ? new GripperCalibrationStateAtDrawer(drawerModuleTarget.Module.Name, currentCommand.CalibratedAxis, drawerModuleTarget.DrawerSlot, currentCommand.CurrentTask.ErrorCode)
                    : new GripperCalibrationState(currentCommand.CurrentTask.TargetCalibration.Module.Name, currentCommand.CalibratedAxis, currentCommand.CurrentTask.ErrorCode);

                result.Add(gripperState);
            }

            return result;
        }
    }
}
