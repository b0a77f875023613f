/*
 * Runs the thermocycler calibration workflow: it moves a calibration plate from a drawer into a
 * named thermocycler module and clamps it, runs a calibration or adjustment command there, and
 * returns the plate to its drawer. Each step chains readiness checks on the command evaluator and
 * builds its command only inside CheckAndProceed. It then registers the command in the command
 * container under the module name, awaits the run, reads the task's error code and abandons the
 * command. The calibration status service is marked started when a plate move begins and stopped
 * on failures, or once no thermocycler holds a plate. Retry, cancel and unclamp act on the modules
 * and on the commands registered in the container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Flash.DataModel.Plates;
using Flash.DataModel.Tasks;
using Flash.Features.Business.Maintenance.Calibration.Abstractions;
using Flash.Features.Business.Maintenance.Calibration.Abstractions.Models;
using Flash.Features.Business.Maintenance.Calibration.Core.Thermocycler.Concrete;
using Flash.Features.Business.Maintenance.Common;
using Flash.Features.Business.Maintenance.ErrorClearing.Abstractions;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Generic.ClamperCommand;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.MovePlateCommand;
using Flash.Features.LowLevel.InstrumentBuilder.Abstractions;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Module.BarcodeScanner.Abstractions;
using Flash.Module.Drawer;
using Flash.Module.Hand;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.PlateStore.Abstractions;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.ThermoController;
using Flash.Module.Thermocycler;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;

namespace Flash.Features.Business.Maintenance.Calibration.Core.Thermocycler
{
    public class ThermocycleCalibrationService: IThermocycleCalibrationService
    {
        private readonly IThermocyclerCalibrationReportService _thermocyclerCalibrationReportService;
        private readonly IThermocyclerCalibrationOutputService _thermocyclerCalibrationOutputService;
        private readonly ICalibrationStatusService _calibrationStatusService;
        private readonly IErrorClearingRequestHandler _errorClearingRequestHandler;
        private readonly IMaintenanceCommandEvaluator _commandEvaluator;
        private readonly IMaintenanceCommandContainer _commandContainer;
        private readonly IMaintenanceCommandNotifier _commandNotifier;
        private readonly IBarcodesTracker _barcodesTracker;
        private readonly ICacheService _cacheService;
        private readonly IHardwareInfo _hardwareInfo;
        private readonly IMessageBus _messageBus;
        private readonly ICSWLogger _logger;
        
        private readonly IHandModule _handModule;
        /// <summary>
        /// Indexed by a plate position's Module.ID when a drawer is picked, so the array order must
        /// match drawer IDs.
        /// </summary>
        private readonly IDrawerModule[] _drawerModules;
        /// <summary>
        /// Looked up by Name with First in most methods, which throws InvalidOperationException
        /// when no module matches; ThrowIfNoModuleName only rejects blank names.
        /// </summary>
        private readonly ITCModule[] _thermoCyclerModules;
        private readonly IBarcodeScannerModule _barcodeScannerModule;

        public ThermocycleCalibrationService(
            ICSWLogger logger,
            IMessageBus messageBus,
            IInstrumentModules modules,
            IHardwareInfo hardwareInfo,
            ICacheService cacheService,
            IBarcodesTracker barcodesTracker,
            IMaintenanceCommandNotifier commandNotifier,
            IMaintenanceCommandEvaluator commandEvaluator, 
            IMaintenanceCommandContainer commandContainer,
            IThermocyclerCalibrationOutputService thermocyclerCalibrationOutputService,
            IErrorClearingRequestHandler errorClearingRequestHandler,
            ICalibrationStatusService calibrationStatusService,
            IThermocyclerCalibrationReportService thermocyclerCalibrationReportService)
        {
            _logger = logger;
            _messageBus = messageBus;
            _hardwareInfo = hardwareInfo;
            _cacheService = cacheService;
            _barcodesTracker = barcodesTracker;
            _commandNotifier = commandNotifier;
            _commandEvaluator = commandEvaluator;
            _commandContainer = commandContainer;
            _thermocyclerCalibrationOutputService = thermocyclerCalibrationOutputService;
            _thermocyclerCalibrationReportService = thermocyclerCalibrationReportService;
            _errorClearingRequestHandler = errorClearingRequestHandler;
            _calibrationStatusService = calibrationStatusService;

            _handModule = modules.Hand;
            _drawerModules = modules.Drawers;
            _thermoCyclerModules = modules.TCModules;
            _barcodeScannerModule = modules.BarcodeScanner;
        }

        /// <summary>
        /// The checks require no running calibration or move command on the module, a ready module
        /// with no plate, a ready hand and a ready drawer holding the barcode. On success the plate
        /// is clamped; every failure path resets the calibration status to stopped.
        /// </summary>
        public async Task<ServiceResponseCode> MovePlateToCyclerAsync(string barcode, string moduleName)
        {
            ThrowIfNoModuleName(moduleName);
            var targetModule = _thermoCyclerModules.First(tc => tc.Name == moduleName);

            _logger.LogInfo($"Proceed with move of plate {barcode} plate to {moduleName}");

            var (movePlateCommand, movePlateProcess) = _commandEvaluator
                .IsNoOtherCommandRun(moduleName, nameof(ThermocycleCalibrationCommand))
                .IsModuleReady(targetModule)
                .IsNoPlateInModule(targetModule)
                .IsNoOtherCommandRun(moduleName, nameof(MovePlateCommand))
                .IsHandReady()
                .IsDrawerWithPlateReady(barcode)
                .CheckAndProceed(() =>
                {
                    // Status is set to started before the move, so the failure branches below must
                    // set it back to stopped.
                    _calibrationStatusService.SetCalibrationStarted();
                    // The drawer position found for the barcode is both the move's source and the
                    // key for picking the drawer module below.
                    var platePositionOnDrawer = _barcodesTracker.SearchBarcodeInDrawer(barcode);
                    var movePlateTask = new MovePlateTask(
                        new PlateInfo(barcode, null, null, platePositionOnDrawer),
                        ReturnTaskType.AtDrawer,
                        true);

                    var command = new MovePlateCommand(_handModule,
                        platePositionOnDrawer,
                        new PlatePosition(targetModule),
                        movePlateTask,
                        _drawerModules[platePositionOnDrawer.Module.ID],
                        null,
                        _thermoCyclerModules,
                        _barcodeScannerModule,
                        _logger,
                        _messageBus,
                        _barcodesTracker);

                    // Registered under the module name so that AbandonCommand can remove it after
                    // the run.
                    _commandContainer.SetCommand(command, moduleName);

                    return (command, command.RunAsync());
                }, out var checkResultCode);
            // When the checks fail, the returned process is neither awaited nor used; only the
            // check code is returned.
            if (checkResultCode != ServiceResponseCode.Success)
            {
                _logger.LogWarn($"Could not deliver plate with {nameof(MovePlateCommand)}. " +
                                $"Plate {barcode} to " +
                                $"{moduleName}, check result code {checkResultCode}");

                _calibrationStatusService.SetCalibrationStopped();
                return checkResultCode;
            }

            // The run reports its outcome through ProtocolTask.ErrorCode rather than by throwing,
            // so the code is read after the await.
            await movePlateProcess;

            var response = movePlateCommand.ProtocolTask.ErrorCode;
            _logger.LogInfo($"Move plate end with: {response}, state {movePlateCommand.ProtocolTask.State} on module name {moduleName}");
            
            if (response == ServiceResponseCode.Success)
            {
                // Clamping happens only after a successful move; on failure the plate is left
                // wherever the move stopped.
                targetModule.ClampCartridge();
            }
            else 
            {
                _logger.LogError($"Could not store plate , {nameof(MovePlateCommand)}. Plate {barcode} to {moduleName}, " +
                                 $"process result: {response}");
                _calibrationStatusService.SetCalibrationStopped();
            }

            // Reached after every completed run, whatever its error code, so the module is freed
            // for the next command.
            _commandContainer.AbandonCommand<MovePlateCommand>(moduleName);
            return response;
        }

        /// <summary>
        /// The method does its work synchronously and wraps the result in Task.FromResult. The name
        /// check and the First lookup sit outside the try, so a blank or unknown name throws to the
        /// caller instead of returning a code.
        /// </summary>
        public Task<ServiceResponseCode> PrepareRetry(string moduleName)
        {
            _logger.LogInfo($"Prepararing retry for thermocycler module {moduleName}");
            ThrowIfNoModuleName(moduleName);
            var selectedModule = _thermoCyclerModules.First(tc => tc.Name == moduleName);

            // Errors must clear before any hardware action; a non-success code is returned without
            // touching the module.
            var response = _errorClearingRequestHandler.ClearThermocyclerCalibrationErrors(selectedModule, 10);
            if (response != ServiceResponseCode.Success)
            {
                _logger.LogError($"Could not clear errors for thermocycler module {moduleName}, result code {response}");
                return Task.FromResult(response);
            }

            try
            {
                // Unclamping first lets the hand reach the plate; the HasPlate check after it
                // guards against an empty module.
                selectedModule.UnClamp();

                if (!selectedModule.HasPlate())
                {
                    // The module is faulted with PlateNotFoundError as well as returning it, so
                    // the missing plate stays visible on the module.
                    selectedModule.SetFault(ServiceResponseCode.PlateNotFoundError);
                    return Task.FromResult(ServiceResponseCode.PlateNotFoundError);
                }

                var platePosition = new PlatePosition(selectedModule);
                // Retrieving and then storing at the same thermocycler position lifts the plate
                // and sets it back in place before it is clamped again.
                _handModule.Retrieve(platePosition);
                _handModule.Store(platePosition);

                selectedModule.ClampCartridge();

                // Checked again after clamping, because the reseat may have left no plate
                // detected.
                if (!selectedModule.HasPlate())
                {
                    selectedModule.SetFault(ServiceResponseCode.PlateNotFoundError);
                    return Task.FromResult(ServiceResponseCode.PlateNotFoundError);
                }

                return Task.FromResult(ServiceResponseCode.Success);
            }
            catch (ServiceResponseException ex)
            {
                return Task.FromResult(ex.ResponseCode);
            }
            catch (Exception)
            {
                return Task.FromResult(ServiceResponseCode.Unknown);
            }
        }

        /// <summary>
        /// The plate is found from the tracker by module name, and its barcode locates a drawer
        /// slot for the checks and log text. The move itself targets
        /// plateInfo.InitialPositionAtDrawer, so that drawer slot must still be free.
        /// </summary>
        public async Task<ServiceResponseCode> MoveCyclerCalibrationPlateToDrawerAsync(string moduleName)
        {
            ThrowIfNoModuleName(moduleName);
            var plateInfo = _barcodesTracker.GetPlateInfo(moduleName);
            var barcode = plateInfo.Barcode;
            var platePositionOnDrawer = _barcodesTracker.SearchBarcodeInDrawer(barcode);
            var targetModule = _thermoCyclerModules.First(tc => tc.Name == moduleName);

            var (returnPlateCommand, returnPlateProcess) = _commandEvaluator
                .IsNoOtherCommandRun(moduleName, nameof(ThermocycleCalibrationCommand))
                .IsModuleReady(targetModule)
                .IsAnyPlateInModule(targetModule)
                .IsNoOtherCommandRun(moduleName, nameof(MovePlateCommand))
                .IsHandReady()
                .IsDrawerReadyForHostingPlate(platePositionOnDrawer)
                .CheckAndProceed(() =>
                {
                    const ReturnTaskType returnTaskType = ReturnTaskType.AtDrawer;
                    var movePlateTask = new MovePlateTask(plateInfo, returnTaskType, true);

                    var drawerPosition = plateInfo.InitialPositionAtDrawer;
                    // The destination drawer is homed before the command is built, inside the
                    // lambda, so it happens only after the checks pass.
                    _drawerModules[drawerPosition.Module.ID].Home();
                    var command = new MovePlateCommand(_handModule,
                        new PlatePosition(targetModule),
                        drawerPosition,
                        movePlateTask,
                        _drawerModules[drawerPosition.Module.ID],
                        null,
                        _thermoCyclerModules,
                        _barcodeScannerModule,
                        _logger,
                        _messageBus,
                        _barcodesTracker);

                    _commandContainer.SetCommand(command, moduleName);

                    return (command, command.RunAsync());
                }, out var checkResultCode);
            if (checkResultCode != ServiceResponseCode.Success)
            {
                _logger.LogWarn($"Could not return plate with {nameof(MovePlateCommand)}. " +
                                $"Plate {barcode} from " +
                                $"{moduleName} to " +
                                $"{platePositionOnDrawer}, check result code {checkResultCode}");

                // Even when the checks fail, a module found empty means the plate is gone, so the
                // tracker is told it left the module.
                if (!targetModule.HasPlate())
                {
                    _barcodesTracker.PlateLeftModule(barcode);
                }
                _calibrationStatusService.SetCalibrationStopped();

                return checkResultCode;
            }

            await returnPlateProcess;
            // Called regardless of the run's error code, so after any completed run the tracker no
            // longer places the barcode in the module.
            _barcodesTracker.PlateLeftModule(barcode);
            var response = returnPlateCommand.ProtocolTask.ErrorCode;
            if (response != ServiceResponseCode.Success)
            {
                _logger.LogError($"Could not return plate with {nameof(MovePlateCommand)}. " +
                                 $"Plate {barcode} from " +
                                 $"{moduleName} to " +
                                 $"{platePositionOnDrawer}, " +
                                 $"process response: {response}");
            }

            _commandContainer.AbandonCommand<MovePlateCommand>(moduleName);

            if (_thermoCyclerModules.All(tc => !tc.HasPlate()))
            {
                // only in case all plates are out of modules -> calibration is finished
                _calibrationStatusService.SetCalibrationStopped();
            }

            return response;
        }

        /// <summary>
        /// Unlike the move methods, the name is not validated here; a blank or unknown name reaches
        /// First and throws. Only two checks apply: no calibration command on the module, and a
        /// plate present.
        /// </summary>
        public async Task<(ServiceResponseCode, CyclerCalibrationResult?)> StartThermoCalibrationAsync(string moduleName)
        {
            var targetModule = _thermoCyclerModules.First(tc => tc.Name == moduleName);
            var plateInfo = _barcodesTracker.GetPlateInfo(moduleName);
            var barcode = plateInfo.Barcode;

            var (calibrationCommand, calibrationProcess) = _commandEvaluator
                .IsNoOtherCommandRun(moduleName, nameof(ThermocycleCalibrationCommand))
                .IsAnyPlateInModule(targetModule)
                .CheckAndProceed(() =>
                {
                    var maintenanceTask = new TcMaintenanceTask(moduleName, barcode, CyclerMaintenanceType.Cal);
                    // Settings are read from the cache each time a command is built, so changed
                    // settings apply from the next calibration.
                    var command = new ThermocycleCalibrationCommand(targetModule,
                        _cacheService.GetCyclerCalibrationSettings(),
                        maintenanceTask,
                        _commandNotifier,
                        _thermocyclerCalibrationOutputService,
                        _logger);

                    _commandContainer.SetCommand(command, moduleName);
                    return (command, command.RunAsync());
                }, out var checkResultCode);

            if (checkResultCode != ServiceResponseCode.Success)
            {
                _logger.LogError($"Could not start calibration of {moduleName} with plate {barcode}, check result code {checkResultCode}");
                return (checkResultCode, null);
            }

            await calibrationProcess;

            // A failed calibration is logged but does not stop the method; any output it produced
            // is still reported and returned.
            var calibrationResult = calibrationCommand.CurrentTask.ErrorCode;
            if (calibrationResult != ServiceResponseCode.Success)
            {
                _logger.LogError($"Calibration of {moduleName} with plate {barcode} failed, result code {calibrationResult}");
            }

            // A report is generated whenever output exists, even after a failure code, and its
            // success is stored as a flag on that output.
            var calibrationOutput = calibrationCommand.CurrentTask.CalibrationResult;
            if (calibrationOutput != null)
            {
                calibrationOutput.GenerateCyclerCalibrationReportSuccess =
                    _thermocyclerCalibrationReportService.GenerateReport(calibrationOutput) == ServiceResponseCode.Success;
            }
            
            _commandContainer.AbandonCommand<ThermocycleCalibrationCommand>(moduleName);
            return (calibrationResult, calibrationOutput);
        }

        /// <summary>
        /// The checks look for a running ThermocycleAdjustmentCommand rather than a calibration
        /// command, plus a plate in the module. The plate info is read inside the lambda, so the
        /// tracker is queried only when the checks pass.
        /// </summary>
        public async Task<ServiceResponseCode> StartThermoAdjustmentAsync(string moduleName)
        {
            var targetModule = _thermoCyclerModules.First(tc => tc.Name == moduleName);

            var (adjustmentCommand, adjustmentProcess) = _commandEvaluator
                .IsNoOtherCommandRun(moduleName, nameof(ThermocycleAdjustmentCommand))
                .IsAnyPlateInModule(targetModule)
                .CheckAndProceed(() =>
                {
                    var plateInfo = _barcodesTracker.GetPlateInfo(moduleName);
                    var barcode = plateInfo.Barcode;
                    var maintenanceTask = new TcMaintenanceTask(moduleName, barcode, CyclerMaintenanceType.Adjst);
                    var command = new ThermocycleAdjustmentCommand(targetModule,
                        _cacheService.GetCyclerCalibrationSettings(),
                        maintenanceTask,
                        _commandNotifier,
                        _logger);

                    _commandContainer.SetCommand(command, moduleName);
                    return (command, command.RunAsync());
                }, out var checkResultCode);

            if (checkResultCode != ServiceResponseCode.Success)
            {
                _logger.LogError($"Could not start adjustment of {moduleName}, check result code {checkResultCode}");
                return checkResultCode;
            }

            // The caller receives only the task's error code; no adjustment output is returned.
            await adjustmentProcess;

            var response = adjustmentCommand.CurrentTask.ErrorCode;
            if (response != ServiceResponseCode.Success)
            {
                _logger.LogError($"Adjustment of {moduleName} failed, result code {response}");
            }

            _commandContainer.AbandonCommand<ThermocycleCalibrationCommand>(moduleName);
            return response;
        }

        /// <summary>
        /// Gathers the registered calibration and adjustment commands of every thermocycler,
        /// skipping modules with none, and starts all cancellations before awaiting them together.
        /// It returns Success regardless of how many commands were found; with none, WhenAll
        /// completes at once. Any exception from a Cancel task propagates from the await.
        /// </summary>
        public async Task<ServiceResponseCode> CancelThermoCalibrationAsync()
        {
            var awaitingCancellations = new List<Task>();
            var calibrations = _thermoCyclerModules.Select(t => _commandContainer.GetCommand<ThermocycleCalibrationCommand>(t.Name));
            foreach (var calibration in calibrations.Where(c => c != null))
            {
                awaitingCancellations.Add(calibration.Cancel());
            }

            var adjustments = _thermoCyclerModules.Select(t => _commandContainer.GetCommand<ThermocycleAdjustmentCommand>(t.Name));
            foreach (var adjustment in adjustments.Where(c => c != null))
            {
                awaitingCancellations.Add(adjustment.Cancel());
            }

            await Task.WhenAll(awaitingCancellations.ToArray());
            return ServiceResponseCode.Success;
        }
        
        /// <summary>
        /// An unknown name returns UnknownModuleError instead of throwing, and an unhealthy module
        /// returns its health error code.
        /// </summary>
        public async Task<ServiceResponseCode> UnClampCyclerAsync(string moduleName)
        {
            var selectedModule = _thermoCyclerModules.FirstOrDefault(m => m.Name == moduleName);
            if (selectedModule is null)
            {
                return ServiceResponseCode.UnknownModuleError;
            }

            if (!ValidationHelper.IsModuleHealthy(selectedModule, out var errorCode))
            {
                return errorCode;
            }

            // The modules lock is held until the method returns, which includes awaiting the
            // clamper command.
            using var modulesLock = _hardwareInfo.ModulesLock.Lock();

            var calibration = _commandContainer.GetCommand<ThermocycleCalibrationCommand>(moduleName);
            // The unclamp goes ahead only when the module is booked by the very command object
            // registered as its calibration. ReferenceEquals is also true when both are null,
            // meaning no calibration is registered and the module is unbooked. Any other booking
            // yields CartridgeNotClampedError.
            if (ReferenceEquals(selectedModule.BookedBy, calibration))
            {
                // The clamper's result comes from its ErrorCode after the run rather than from an
                // exception.
                var clamperCommand = new ClamperCommand(selectedModule, false, _logger);
                await clamperCommand.RunAsync();
                return clamperCommand.ErrorCode;
            }

            return ServiceResponseCode.CartridgeNotClampedError;
        }

        /// <summary>
        /// Rejects null, empty and whitespace-only names with ArgumentException; it does not check
        /// that the name exists among the modules.
        /// </summary>
        private static void ThrowIfNoModuleName(string moduleName)
        {
            if (string.IsNullOrWhiteSpace(moduleName))
            {
                throw new ArgumentException("Name of the thermocycler is required.");
            }
        }
    }
}
