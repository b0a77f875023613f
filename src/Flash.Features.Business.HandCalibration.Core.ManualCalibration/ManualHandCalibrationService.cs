/*
 * Drives an interactive hand calibration session. MoveToInitialPositionAsync checks the instrument
 * and target, creates a ManualHandCalibrationCommand and stores it in the shared command container
 * under the module name, then moves the hand to the command's initial position. Later calls
 * (enter, escape, free moves, barcode scan, save, position queries) fetch that stored command
 * through GetCommandOrThrowException. Until a session has been started, or after CancelCalibration
 * abandons it, those calls fail with NoCalibrationInProgress. Every movement first runs the
 * maintenance command evaluator's readiness checks. A failed check and a failed move both become a
 * ServiceResponseException, and a successful move returns the hand's position as read after the
 * move.
 */
using Flash.Common.Coordinate;
using Flash.Common.Instrument;
using Talbetra.Flash.Common.Logger;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.DataModel.Tasks;
using Flash.Features.Business.HandCalibration.Abstractions;
using Flash.Features.Business.HandCalibration.Abstractions.ManualCalibration;
using Flash.Features.Business.HandCalibration.Core.ManualCalibration.Concrete;
using Flash.Features.Business.Maintenance.Common;
using Flash.Features.LowLevel.AuditTrail.Abstractions;
using Flash.Module.BarcodeScanner.Abstractions;
using Flash.Module.Hand;
using Flash.Module.Hand.Enums;
using Flash.Storages.Cache.Abstractions;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Flash.Features.Business.HandCalibration.Core.ManualCalibration
{
    public class ManualHandCalibrationService : IManualHandCalibrationService
    {
        private readonly ICSWLogger _logger;
        private readonly ICacheService _cacheService;
        private readonly IAuditTrailService _auditTrailService;
        private readonly IMaintenanceCommandEvaluator _commandEvaluator;
        private readonly IMaintenanceCommandContainer _commandContainer;
        private readonly ISaveSequenceFileService _saveSequenceFileService;
        private readonly IHandCalibrationCommonOperationsService _commonOperationsService;
        /// <summary>
        /// Snapshot of the hardware modules taken once in the constructor. Every name or type
        /// lookup in this class searches this list with First, which throws
        /// InvalidOperationException when nothing matches.
        /// </summary>
        private readonly IReadOnlyList<IModule> _allModules;
        private readonly IHandModule _handModule;
        public ManualHandCalibrationService(
            ICSWLogger logger,            
            ICacheService cacheService,
            IHardwareInfo modulesAccessor,
            IAuditTrailService auditTrailService,
            IMaintenanceCommandEvaluator commandEvaluator,
            IMaintenanceCommandContainer commandContainer,
            ISaveSequenceFileService saveSequenceFileService,
            IHandCalibrationCommonOperationsService commonOperationsService)
        {
            _logger = logger;
            _cacheService = cacheService;
            _commandEvaluator = commandEvaluator;
            _commandContainer = commandContainer;
            _auditTrailService = auditTrailService;
            _commonOperationsService = commonOperationsService;
            _saveSequenceFileService = saveSequenceFileService;
            _handModule = modulesAccessor.HandModule;
            _allModules = modulesAccessor.AllModules.ToList();
        }

        /// <summary>
        /// Starts a session, and the branch chooses the target position and the extra readiness
        /// check. A barcode-scanner calibration always uses a drawer slot position and requires a
        /// MicroPlateHandler instrument. A Drawer module uses the slot and requires the drawer to
        /// be ready to host a plate. Any other module uses the whole-module position and requires
        /// that module to be ready. All three branches also check that no other command runs for
        /// the module and that the hand is ready.
        /// </summary>
        public async Task<FloatPosition> MoveToInitialPositionAsync(string moduleName, int? slot = null, bool isBarcodeScannerPositionCalibration = false)
        {
            _logger.LogInfo($"{Constants.MANU_LOG_PREFIX} - move to initial position requested. " +
                            $"Target module:{moduleName} {(slot.HasValue ? $" slot: {slot}" : string.Empty)}. " +
                            $"{(isBarcodeScannerPositionCalibration? "Barcode scanning position calibration": string.Empty)}.");

            var targetModule = _allModules.First(m=> m.Name == moduleName);
            ServiceResponseCode checkResultCode;
            Task<ServiceResponseCode> process;
            
            if (isBarcodeScannerPositionCalibration)
            {
                // The slot must be given here; a null slot makes .Value throw
                // InvalidOperationException before any check is evaluated.
                var targetPosition = new PlatePositionAtDrawer(targetModule, slot!.Value);
                var handToCalibrationTask = new HandToCalibrationTask(targetPosition, false, isBarcodeScannerPositionCalibration);
                process = _commandEvaluator.IsNoOtherCommandRun(moduleName, nameof(ManualHandCalibrationCommand)).
                    IsInstrumentType(InstrumentType.MicroPlateHandler).IsHandReady().CheckAndProceed(
                    () => {
                        // The command is created and registered inside the callback before its
                        // move is started, so later calls can find it in the container. A
                        // BarcodeScanner module that casts to IBarcodeScannerModule must exist
                        // even for non-barcode calibrations, since all three branches look it up.
                        var barcodeScannerModule = (IBarcodeScannerModule)_allModules.First(m => m.ModuleType == ModuleType.BarcodeScanner);
                        var manualCalibrationCommand = new ManualHandCalibrationCommand(_handModule,barcodeScannerModule,handToCalibrationTask, null,_cacheService,_logger);
                        _commandContainer.SetCommand(manualCalibrationCommand, moduleName);
                        return manualCalibrationCommand.MoveToPosition(manualCalibrationCommand.InitialHandPosition, new HandMovementSettings() { SequentialAxisMove = true });
                    }, out checkResultCode);
                
                
            }
            else if (targetModule.ModuleType == ModuleType.Drawer)
            {
                // As in the barcode branch, a null slot throws here for drawer targets.
                var targetPosition = new PlatePositionAtDrawer(targetModule, slot!.Value);
                var handToCalibrationTask = new HandToCalibrationTask(targetPosition, false);
                process = _commandEvaluator.IsNoOtherCommandRun(moduleName, nameof(ManualHandCalibrationCommand)).
                    IsDrawerReadyForHostingPlate(targetPosition).IsHandReady().CheckAndProceed(
                    () =>
                    {
                        var barcodeScannerModule = (IBarcodeScannerModule)_allModules.First(m => m.ModuleType == ModuleType.BarcodeScanner);
                        var manualCalibrationCommand = new ManualHandCalibrationCommand(_handModule, barcodeScannerModule, handToCalibrationTask, null, _cacheService, _logger);
                        _commandContainer.SetCommand(manualCalibrationCommand,moduleName);
                        return manualCalibrationCommand.MoveToPosition(manualCalibrationCommand.InitialHandPosition,new HandMovementSettings() { SequentialAxisMove = true});
                    }, out checkResultCode);
            }
            else
            {
                var targetPosition = new PlatePosition(targetModule);
                var handToCalibrationTask = new HandToCalibrationTask(targetPosition, false);
                process = _commandEvaluator.IsNoOtherCommandRun(moduleName, nameof(ManualHandCalibrationCommand)).
                    IsModuleReady(targetModule).IsHandReady().CheckAndProceed(
                    () => {
                        var barcodeScannerModule = (IBarcodeScannerModule)_allModules.First(m => m.ModuleType == ModuleType.BarcodeScanner);
                        var manualCalibrationCommand = new ManualHandCalibrationCommand(_handModule, barcodeScannerModule, handToCalibrationTask, null, _cacheService, _logger);
                        _commandContainer.SetCommand(manualCalibrationCommand, moduleName);
                        return manualCalibrationCommand.MoveToPosition(manualCalibrationCommand.InitialHandPosition, new HandMovementSettings { SequentialAxisMove = true });
                    }, out checkResultCode);
            }

            // The check code is tested before process is awaited, so a failed readiness check is
            // reported with its own code. Check failures and move failures share one message and
            // differ only in the code.
            if (checkResultCode != ServiceResponseCode.Success)
            {
                throw new ServiceResponseException("Hand movement end with error.",checkResultCode);
            }
           
            var moveResult = await process;

            if (moveResult != ServiceResponseCode.Success)
            {
                throw new ServiceResponseException("Hand movement end with error.", moveResult);
            }

            _logger.LogInfo($"{Constants.MANU_LOG_PREFIX} - move to initial position finished. " +
                            $"Current position:{_handModule.Position}");
            
            // The returned position is read back from the hand module after the move, not copied
            // from InitialHandPosition.
            return new FloatPosition(_handModule.Position);
        }

        /// <summary>
        /// Needs an active session and checks only hand readiness. The target position is rebuilt
        /// from moduleName and slot rather than taken from the stored task, and a Drawer module
        /// requires a non-null slot.
        /// </summary>
        public async Task<FloatPosition> EnterToTargetAsync(string moduleName, int? slot)
        {
            var manualHandCalibrationCommand = GetCommandOrThrowException();
            
            _logger.LogInfo($"{Constants.MANU_LOG_PREFIX} Enter to target module requested:{moduleName} {(slot.HasValue ? $" slot: {slot}" : string.Empty)}.");

            var targetModule = _allModules.First(m => m.Name == moduleName);
            var positionTo = targetModule.ModuleType == ModuleType.Drawer ? new PlatePositionAtDrawer(targetModule, slot!.Value) :  new PlatePosition(targetModule);

            var enterProcess = _commandEvaluator.IsHandReady().
                CheckAndProceed(() => (manualHandCalibrationCommand.EnterToTarget(positionTo)), out var checkResultCode);

            if (checkResultCode != ServiceResponseCode.Success)
            {
                throw new ServiceResponseException("Hand movement end with error.", checkResultCode);
            }

            var result = await enterProcess;

            // The result is logged before it is tested, so failed entries are logged too.
            _logger.LogInfo($"{Constants.MANU_LOG_PREFIX} Enter to target module finished. Current position:{_handModule.Position}. " +
                            $"Result: {result}, target module:{moduleName} {(slot.HasValue ? $" slot: {slot}" : string.Empty)}");

            if (result == ServiceResponseCode.Success)
            {
                return new FloatPosition(_handModule.Position);
            }

            throw new ServiceResponseException("Hand movement end with error.", result);

        }

        /// <summary>
        /// Returns the hand to the session's initial position. The axis order moves up/down first,
        /// then forward/backward, then left/right, so the vertical move comes before any horizontal
        /// one.
        /// </summary>
        public async Task<FloatPosition> EscapeFromTargetAsync(string moduleName, int? slot)
        {
            var manualHandCalibrationCommand = GetCommandOrThrowException();
            // Used only for the log text below; moduleName and slot are likewise used only for
            // logging in this method.
            var isBarcodeScannerCalibration = manualHandCalibrationCommand.CommandTask.IsBarcodeScannerCalibration;

            _logger.LogInfo($"{Constants.MANU_LOG_PREFIX} Escape from module requested:{moduleName} {(slot.HasValue ? $" slot: {slot}" : string.Empty)}. " +
                            $"{(isBarcodeScannerCalibration ? "Barcode scanning position calibration" : string.Empty)}.");

            var escapeProcess = _commandEvaluator.IsHandReady().
                CheckAndProceed(() => (
                manualHandCalibrationCommand.MoveToPosition(
                    manualHandCalibrationCommand.InitialHandPosition,
                    new HandMovementSettings
                    {
                        AxisExecutionOrder = new List<Axis> { Axis.MoveUpDown, Axis.MoveForwardBackward, Axis.MoveLeftRight },
                        SequentialAxisMove = true
                    })),
                out var checkResultCode);

            if (checkResultCode != ServiceResponseCode.Success)
            {
                throw new ServiceResponseException("Hand movement end with error.", checkResultCode);
            }

            var result = await escapeProcess;

            _logger.LogInfo($"{Constants.MANU_LOG_PREFIX} Escape from module finished. Current position:{_handModule.Position}. " +
                            $"Result:{result}, target module:{moduleName} {(slot.HasValue ? $" slot: {slot}" : string.Empty)}.");

            if (result == ServiceResponseCode.Success)
            {
                return new FloatPosition(_handModule.Position);
            }

            throw new ServiceResponseException("Hand movement end with error.", result);

        }
        /// <summary>
        /// Moves to a caller-given position within an active session. Only hand readiness is
        /// checked, and the position is passed unchanged to the command.
        /// </summary>
        public async Task<FloatPosition> MoveHandAsync(FloatPosition position)
        {
            var manualHandCalibrationCommand = GetCommandOrThrowException();

            _logger.LogInfo($"{Constants.MANU_LOG_PREFIX} - move hand requested. Target position: {position}");
            
            var movePlateProcess = _commandEvaluator.IsHandReady()
                .CheckAndProceed(() => manualHandCalibrationCommand.MoveToPosition(position, new HandMovementSettings { SequentialAxisMove = true }), out var checkResultCode);

            if (checkResultCode != ServiceResponseCode.Success)
            {
                throw new ServiceResponseException("Hand movement end with error.", checkResultCode);
            }

            var moveResult = await movePlateProcess;

            _logger.LogInfo($"{Constants.MANU_LOG_PREFIX} - move hand finished. Current position:{_handModule.Position}. Result:{moveResult}.");

            if (moveResult == ServiceResponseCode.Success)
            {
                return new FloatPosition(_handModule.Position);
            }

            throw new ServiceResponseException("Hand movement end with error.", moveResult);
        }

        /// <summary>
        /// Homing does not need an active session. The common operations service returns a failed
        /// check as a code instead of throwing, and that code is turned into an exception here.
        /// </summary>
        public async Task<FloatPosition> HomeHandAsync()
        {
            _logger.LogInfo($"{Constants.MANU_LOG_PREFIX} Homing hand.");

            var homeResult = await _commonOperationsService.HomeHandAsync();

            _logger.LogInfo($"{Constants.MANU_LOG_PREFIX} Homing hand finished. Result:{homeResult}");

            if (homeResult == ServiceResponseCode.Success)
            {
                return new FloatPosition(_handModule.Position);
            }

            throw new ServiceResponseException("Hand home end with error.", homeResult);
        }

        /// <summary>
        /// Removes the stored command so later session calls throw NoCalibrationInProgress; this
        /// method issues no hand movement.
        /// </summary>
        public void CancelCalibration()
        {
            _commandContainer.AbandonCommand<ManualHandCalibrationCommand>();
        }
        /// <summary>
        /// Scans through the session's command after checking hand readiness, a MicroPlateHandler
        /// instrument and a ready scanner module. A readiness failure and a scan failure throw with
        /// different messages.
        /// </summary>
        public async Task<string> ScanBarcode()
        {
            var manualHandCalibrationCommand = GetCommandOrThrowException();
            var barcodeScannerModule = _allModules.First(m => m.ModuleType == ModuleType.BarcodeScanner);

            var scanBarcodeProcess = _commandEvaluator.IsHandReady()
                .IsInstrumentType(InstrumentType.MicroPlateHandler)
                .IsModuleReady(barcodeScannerModule)
                .CheckAndProceed(() => manualHandCalibrationCommand.ScanBarcode(), out var checkResultCode);

            if (checkResultCode != ServiceResponseCode.Success)
            {
                throw new ServiceResponseException("Failed to scan barcode - module not ready.", checkResultCode);
            }

            var (responseCode, barcode) = await scanBarcodeProcess;
            
            if (responseCode != ServiceResponseCode.Success)
            {
                throw new ServiceResponseException("Failed to scan barcode - scanning problem.", responseCode);
            }

            return barcode;
        }

        /// <summary>
        /// Saves the hand's current position as the calibration for the session's target, under the
        /// task's TargetName. A barcode-scanner session is saved as ModuleType.BarcodeScanner even
        /// though its target is a drawer slot. No readiness check runs here, so whatever position
        /// the hand reports at this moment is saved.
        /// </summary>
        public ServiceResponseCode SavePosition()
        {
            _logger.LogInfo($"{Constants.MANU_LOG_PREFIX} Start saving calibration result.");
            var handToCalibrationTask = GetCommandOrThrowException().CommandTask;
            
            var moduleType = handToCalibrationTask.IsBarcodeScannerCalibration ? ModuleType.BarcodeScanner : handToCalibrationTask.TargetCalibration.Module.ModuleType;
            var resourceName = handToCalibrationTask.TargetName;
            var sequencesFileName = _saveSequenceFileService.CreateAndSaveHandCalibrationSequences(moduleType, resourceName, _handModule.Position);

            // Each saved file goes to the audit trail under the hand module's name, with a marker
            // comment prepended to its content.
            foreach (var (fileName, fileContent) in sequencesFileName)
            {
                _auditTrailService.AuditCalibration(_handModule.Name, fileName, "<!-- Manual hand calibration -->\n" + fileContent);
            }

            // An empty result from the save service is returned as Failed rather than thrown.
            return sequencesFileName.Any() ? ServiceResponseCode.Success : ServiceResponseCode.Failed;
        }

        /// <summary>
        /// Returns a value held by the session's command; it throws when no session is active.
        /// </summary>
        public FloatPosition GetCurrentCalibrationPosition()
        {
            var manualHandCalibrationCommand = GetCommandOrThrowException();
            return manualHandCalibrationCommand.CurrentCalibrationPosition;
        }

        /// <summary>
        /// Returns the command's recovery coordinates; it throws when no session is active.
        /// </summary>
        public FloatPosition GetSafeHandRecoveryCoordinates()
        {
            var manualHandCalibrationCommand = GetCommandOrThrowException();
            return manualHandCalibrationCommand.SafeHandRecoveryCoordinates;
        }

        /// <summary>
        /// Precondition shared by every session operation. It returns the stored
        /// ManualHandCalibrationCommand, or throws a ServiceResponseException with
        /// NoCalibrationInProgress when the container holds none.
        /// </summary>
        private ManualHandCalibrationCommand GetCommandOrThrowException()
        {
            var manualHandCalibrationCommand = _commandContainer.GetCommand<ManualHandCalibrationCommand>();

            if (manualHandCalibrationCommand == null)
            {
                throw new ServiceResponseException("No calibration in progress.", ServiceResponseCode.NoCalibrationInProgress);
            }

            return manualHandCalibrationCommand;
        }
    }
}
