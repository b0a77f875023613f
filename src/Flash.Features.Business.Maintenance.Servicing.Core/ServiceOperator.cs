/*
 * Exposes service-mode hardware operations and runs each one behind a step that first clears
 * errors and homes every module the operation involves. The operations are running module
 * sequences, gripping, drawer handling, hand moves, plate transfers and imager captures. Each
 * public method finds its modules, either from hardware info or by a case-insensitive name lookup,
 * and passes a lambda to RunWithFaultCleaningAndHoming or its async twin. That wrapper calls
 * ClearAndHomeInternal, which rejects a missing or null module before touching any hardware, then
 * clears and homes the modules in the order given, and only then invokes the lambda. ScanBarcodes
 * alone calls its helper without this clearing step.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Flash.Common.Coordinate;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.Microplate;
using Flash.Features.Business.HandCalibration.Abstractions;
using Flash.Features.Business.Maintenance.Calibration.Abstractions;
using Flash.Features.Business.Maintenance.ErrorClearing.Abstractions;
using Flash.Features.Business.Maintenance.Servicing.Abstractions;
using Flash.DataModel.Modules;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Service;

namespace Flash.Features.Business.Maintenance.Servicing.Core
{
    public sealed class ServiceOperator : IServiceOperator
    {
        private readonly IHardwareInfo _hardwareInfo;
        private readonly IHandCalibrationCommonOperationsService _handCalibrationCommonOperations;
        private readonly IImagerCalibrationService _imagerCalibration;
        private readonly IServiceOperatorHelper _serviceOperatorHelper;
        private readonly IPrimerRollerServicingService _primeServicing;
        private readonly IThermocyclerServicingService _thermocyclerServicing;
        private readonly IErrorClearingService _errorClearingService;

        public ServiceOperator(
            IHardwareInfo hardwareInfo,
            IImagerCalibrationService imagerCalibration,
            IServiceOperatorHelper serviceOperatorHelper,
            IPrimerRollerServicingService primeServicing,
            IThermocyclerServicingService thermocyclerServicing,
            IErrorClearingService errorClearingService,
            IHandCalibrationCommonOperationsService handCalibrationCommonOperations)
        {
            _imagerCalibration = imagerCalibration;
            _hardwareInfo = hardwareInfo;
            _serviceOperatorHelper = serviceOperatorHelper;
            _primeServicing = primeServicing;
            _thermocyclerServicing = thermocyclerServicing;
            _errorClearingService = errorClearingService;
            _handCalibrationCommonOperations = handCalibrationCommonOperations;
        }

        public ServiceResponseCode RunSequence(string moduleName, string sequenceName)
        {
            // Null when no module name matches ignoring case, which makes the wrapper throw
            // NotSupportedException before the sequence is attempted; SingleOrDefault throws
            // instead if two modules match the name.
            var module = this.GetModule(moduleName);

            return this.RunWithFaultCleaningAndHoming(() => this._serviceOperatorHelper.RunSequenceHandler(module, sequenceName), module);
        }

        public async Task<ServiceResponseCode> GripArmAsync()
        {
            // The hand is cleared and homed synchronously before GripAsync is started; only the
            // grip itself is awaited.
            return await this.RunWithFaultCleaningAndHomingAsync(() => _handCalibrationCommonOperations.GripAsync(),
                _hardwareInfo.HandModule);
        }

        public async Task<ServiceResponseCode> UnGripArmAsync()
        {
            return await this.RunWithFaultCleaningAndHomingAsync(() => _handCalibrationCommonOperations.UnGripAsync(),
                _hardwareInfo.HandModule);
        }

        public ServiceResponseCode HomeArm()
        {
            // Blocks on HomeHandAsync so the synchronous wrapper can be used; the hand is homed
            // through the calibration operations after the error-clearing step has already run on
            // it.
            return this.RunWithFaultCleaningAndHoming(() => _handCalibrationCommonOperations.HomeHandAsync().GetAwaiter().GetResult(),
                _hardwareInfo.HandModule);
        }

        public ServiceResponseCode ChangeFilters(string ledFilter, string cameraFilter)
        {
            return RunWithFaultCleaningAndHoming(() => _imagerCalibration.ChangeFilter(ledFilter, cameraFilter), _hardwareInfo.ImagerModule);
        }

        public ServiceResponseCode EjectRetractDrawer(string moduleName)
        {
            var m = this.GetModule(moduleName);
            // The resolved module is used only for the clearing step; the helper receives the raw
            // name and looks the drawer up among the drawer modules itself.
            return this.RunWithFaultCleaningAndHoming(() => _serviceOperatorHelper.EjectRetractDrawerHandler(moduleName), m);
        }

        public ServiceResponseCode HomeDrawer(string moduleName)
        {
            var m = this.GetModule(moduleName);
            return this.RunWithFaultCleaningAndHoming(() => _serviceOperatorHelper.HomeDrawerHandler(moduleName), m);
        }

        public async Task<ServiceResponseCode> ClampModuleAsync(string moduleName)
        {
            var module = this.GetModule(moduleName);
            return await this.RunWithFaultCleaningAndHomingAsync(() => _handCalibrationCommonOperations.ClampModuleAsync(moduleName), module);
        }

        public async Task<ServiceResponseCode> UnClampModuleAsync(string moduleName)
        {
            var module = this.GetModule(moduleName);
            // The task-returning lambda goes through the synchronous wrapper, so T is the task
            // type: clearing runs, the task is created and handed back, and the await here
            // produces its result.
            return await this.RunWithFaultCleaningAndHoming(
                () => _handCalibrationCommonOperations.UnClampModuleAsync(moduleName), module);
        }

        public ServiceResponseCode MoveHand(Coordinates position, bool sequentialAxisMove)
        {
            return this.RunWithFaultCleaningAndHoming(
                () => _serviceOperatorHelper.MoveHandHandler(position, sequentialAxisMove),
                _hardwareInfo.HandModule);
        }

        public string[] ScanBarcodes()
        {
            // No clearing or homing happens here; a scan exception is logged by the helper and
            // rethrown to the caller.
            return _serviceOperatorHelper.ScanBarcodeHandler();
        }

        public ServiceResponseCode ScanAll()
        {
            // The hand is placed first so it is cleared and homed before any drawer; the
            // scanned-barcode dictionary is discarded and only the response code is returned.
            var modules = new IModule[] { _hardwareInfo.HandModule }.Concat(_hardwareInfo.DrawerModules).ToArray();
            return this.RunWithFaultCleaningAndHoming(() => _serviceOperatorHelper.ScanAll(out _, afterErrorClearing: false), modules);
        }

        public ServiceResponseCode MovePlateToPrimer(string barcode)
        {
            return this.RunWithFaultCleaningAndHoming(() => _primeServicing.MovePlateToPrimer(barcode), _hardwareInfo.HandModule, _hardwareInfo.PrimerRollerModule);
        }

        public async Task<ServiceResponseCode> MovePlateToCyclerAsync(string barcode, string moduleName)
        {
            var module = this.GetModule(moduleName);
            // The hand is cleared before the target cycler; an unknown moduleName yields null here
            // and aborts the call with NotSupportedException.
            return await this.RunWithFaultCleaningAndHomingAsync(() => _thermocyclerServicing.MovePlateToCyclerAsync(barcode, moduleName), _hardwareInfo.HandModule, module);
        }

        public ServiceResponseCode MovePlateToImager(string barcode)
        {
            // Every thermocycler is cleared and homed, then the hand, then the imager; with two
            // cyclers the array holds four modules.
            var modules = _hardwareInfo.ThermoCyclerModules.Concat(new IModule[]
                { _hardwareInfo.HandModule, _hardwareInfo.ImagerModule }).ToArray();

            return RunWithFaultCleaningAndHoming(() => this._imagerCalibration.MovePlateToImager(barcode), modules);
        }

        public ServiceResponseCode ReturnPlateFromImager(string barcode)
        {
            return RunWithFaultCleaningAndHoming(
                () => _imagerCalibration.ReturnPlateFromImager(barcode), _hardwareInfo.HandModule, _hardwareInfo.ImagerModule);
        }

        public ServiceResponseCode SingleCapture(ImagerSingleCaptureData imagerSingleCaptureData)
        {
            return RunWithFaultCleaningAndHoming(() => _imagerCalibration.SingleCapture(imagerSingleCaptureData), _hardwareInfo.ImagerModule);
        }

        public Position3D MoveHand(MicroplatePos microplatePos)
        {
            // T is inferred as Position3D, so the wrapper returns whatever the imager calibration
            // move returns instead of a response code.
            return RunWithFaultCleaningAndHoming(() => this._imagerCalibration.MoveHand(microplatePos), _hardwareInfo.HandModule, _hardwareInfo.ImagerModule);
        }

        private IModule GetModule(string moduleName)
        {
            // Name match uses invariant culture and ignores case, so "Drawer1" and "DRAWER1"
            // resolve to the same module.
            return _hardwareInfo.AllModules.SingleOrDefault(m => m.Name.Equals(moduleName, StringComparison.InvariantCultureIgnoreCase));
        }

        private T RunWithFaultCleaningAndHoming<T>(Func<T> function, params IModule[] modules)
        {
            // Clearing must finish before the function runs; if it throws, the operation is never
            // started.
            ClearAndHomeInternal<T>(modules);
            return function();
        }

        private async Task<T> RunWithFaultCleaningAndHomingAsync<T>(Func<Task<T>> function, params IModule[] modules)
        {
            ClearAndHomeInternal<T>(modules);
            return await function();
        }

        private void ClearAndHomeInternal<T>(IModule[] modules)
        {
            // The whole array is validated before any module is touched, so a null at the end
            // still prevents clearing the earlier ones; the type parameter T is not used.
            if (modules == null || !modules.Any() || modules.Any(m => m == null))
                throw new NotSupportedException("Module does not exist.");

            foreach (var module in modules)
            {
                // Runs once per entry in array order, so a module listed twice is cleared and
                // homed twice.
                this._errorClearingService.ClearErrorsAndHome(module);
            }
        }
    }
}
