/*
 * Carries out the hardware work for service requests: named module sequences, drawer eject/retract
 * and homing, manual hand moves, single barcode scans and a full scan of every drawer. Sequence
 * and hand-move failures are logged and turned into a ServiceResponseCode, and a failed sequence
 * also puts the module into a fault state. The two scan handlers log and rethrow instead. The full
 * scan resets the barcode tracker for each drawer, then runs a ScanBarcodeCommand per drawer one
 * after another, blocking on each, and collects the results by drawer name.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Flash.Common.Coordinate;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel;
using Flash.DataModel.Tasks;
using Flash.DataModel.Modules;
using Microsoft.Extensions.Caching.Memory;
using Talbetra.Flash.Common.Logger;
using Flash.Storages.Cache.Abstractions;
using System.Linq;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.LoggedUser.Abstractions;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ScanBarcodeCommand;
using Flash.Features.Business.PlateProcessing.Operator.Operator;
using Flash.Features.Business.PlateProcessing.Operator.Operator.Drawer;
using Flash.Infrastructure.Messaging.Abstractions.Deprecated;
using Flash.Module.Drawer;
using Flash.Module.Hand;
using Module.Infrastructure.Messaging.Abstractions;
using Redbus;
using Redbus.Events;
using Flash.Storages.PlateStore.Abstractions;

namespace Flash.Features.Business.Maintenance.Servicing.Core
{
    public class ServiceOperatorHelper : IServiceOperatorHelper
    {
        /// <summary>
        /// Cache key set at the start of EjectRetractDrawerHandler and removed at its end, so it is
        /// present in the memory cache while a UI-requested eject or retract is running.
        /// </summary>
        private const string CSW_BUTTON_DRAWER_PRESSED_ON_UI = "CswButtonDrawerPressedOnUi";
        private readonly ICSWLogger _logger;
        private readonly IMemoryCache _memoryCache;
        private readonly IHardwareInfo _hardwareInfo;
        private readonly ICacheService _cacheService;
        private readonly IDrawerService _drawerService;
        private readonly INormalOperator _normalOperator;
        private readonly IBarcodesTracker _barcodesTracker;
        private readonly ILoggedUserService _loggedUserService;

        public ServiceOperatorHelper(
            IMemoryCache memoryCache,
            IHardwareInfo hardwareInfo,
            ICacheService cacheService,
            IDrawerService drawerService,
            INormalOperator normalOperator,
            IBarcodesTracker barcodesTracker,
            ILoggedUserService loggedUserService,
            ICSWLogger logger
        )
        {
            _logger = logger;
            _memoryCache = memoryCache;
            _hardwareInfo = hardwareInfo;
            _cacheService = cacheService;
            _drawerService = drawerService;
            _normalOperator = normalOperator;
            _barcodesTracker = barcodesTracker;
            _loggedUserService = loggedUserService;
        }

        public ServiceResponseCode RunSequenceHandler(IModule module, string sequenceName)
        {
            if (module == null)
                throw new NotSupportedException("Module does not exist.");

            // Only modules implementing IModuleWithSequence can run sequences; others raise
            // NotSupportedException, which is not caught here and reaches the caller.
            if (module is not IModuleWithSequence moduleWithSequence)
                throw new NotSupportedException($"{module.Name} does not support sequence {sequenceName}");

            try
            {
                moduleWithSequence.RunSequence(sequenceName);
            }
            catch (Exception e)
            {
                // Any exception from the sequence is reduced to SequenceRunFailed, which is
                // logged, stored as the module's fault and returned instead of rethrowing.
                var responseCode = ServiceResponseCode.SequenceRunFailed;
                this._logger.LogException($"Exception occurred during sequence run. Response code: {responseCode}", e);
                moduleWithSequence.SetFault(responseCode);
                return responseCode;
            }

            return ServiceResponseCode.Success;
        }

        public ServiceResponseCode EjectRetractDrawerHandler(string moduleName)
        {
            _memoryCache.Set(CSW_BUTTON_DRAWER_PRESSED_ON_UI, true);
            // Exact, case-sensitive name comparison; Single throws if no drawer or more than one
            // drawer has this name.
            var dw = _hardwareInfo.DrawerModules.Single(dw => dw.Name == moduleName);
            var response = _drawerService.EjectOrRetractDrawer(dw, _loggedUserService.UserName);
            // The full drawer response is published on the shared event bus before the UI flag is
            // cleared; the caller gets only its status.
            RedbusMessageBus.Instance.EventBus.Publish(new PayloadEvent<EjectRetractCompletedResponse>(response));
            _memoryCache.Remove(CSW_BUTTON_DRAWER_PRESSED_ON_UI);
            return response.Status;
        }

        public ServiceResponseCode HomeDrawerHandler(string moduleName)
        {
            var dw = _hardwareInfo.DrawerModules.Single(dw => dw.Name == moduleName);
            var response = _drawerService.HomeDrawer(dw);
            return response.Status;
        }


        public ServiceResponseCode MoveHandHandler(Coordinates position, bool sequentialAxisMove)
        {
            // A position with zero axes is rejected before any state check or movement.
            if (position.Axes.Count < 1)
                return ServiceResponseCode.CordInsufficient;

            var robot = _hardwareInfo.HandModule;
            // The hand must be in the Deactivated state; any other state returns an error code
            // without moving.
            if (robot.CurrentState != Flash.Module.Common.States.ModuleState.Deactivated)
                return ServiceResponseCode.ModuleInInconsistentStateForTheOperation;

            try
            {
                // The requested position is passed through ClampTargetPosition, and the clamped
                // result is what the hand moves to.
                var targetCordinates = robot.ClampTargetPosition(position);
                robot.MoveTo(targetCordinates, new HandMovementSettings {SequentialAxisMove = sequentialAxisMove});
            }
            catch (ServiceResponseException ex)
            {
                _logger.LogException(
                    $"Exception occurred during hand moving. Response code: {ex.ResponseCode}.", ex);
                // A ServiceResponseException keeps its own response code; any other exception
                // becomes the generic Failed code.
                return ex.ResponseCode;
            }
            catch (Exception e)
            {
                _logger.LogException($"Unknown error occurred during hand moving.", e);
                return ServiceResponseCode.Failed;
            }

            return ServiceResponseCode.Success;
        }

        public string[] ScanBarcodeHandler()
        {
            string[] scannedBarcodes;
            try
            {
                // The scanner fills the array through the out parameter; the array is returned
                // unchanged.
                _hardwareInfo.BarcodeScannerModule.Scan(out scannedBarcodes);
            }
            catch (Exception e)
            {
                _logger.LogException("Couldn't perform scan barcode operation.", e);
                throw;
            }

            return scannedBarcodes;
        }

        public ServiceResponseCode ScanAll(out IReadOnlyDictionary<string, IReadOnlyList<ScanBarcodeResult>> scannedBarcodes, bool afterErrorClearing = false)
        {
            try
            {
                if (_hardwareInfo.BarcodeScannerModule.IsFaulted)
                {
                    // A faulted scanner short-circuits the scan: the out value is an empty
                    // dictionary and the scanner's own error code is returned.
                    scannedBarcodes = ImmutableDictionary<string, IReadOnlyList<ScanBarcodeResult>>.Empty;
                    return _hardwareInfo.BarcodeScannerModule.ErrorCode;
                }

                // Capacity equals the number of drawers, since one entry is stored per drawer.
                var barcodeInfo = new Dictionary<string, IReadOnlyList<ScanBarcodeResult>>(_hardwareInfo.DrawerModules.Length);

                foreach (var dw in _hardwareInfo.DrawerModules)
                {
                    for (var i = 0; i < dw.SlotCount; i++)
                    {
                        // Every slot of this drawer is reset to an empty barcode in the tracker
                        // before the new scan, so no earlier barcode is left for any of its slots.
                        _barcodesTracker.SetPlateBarcodeAt(dw.ID, i, string.Empty);
                    }

                    var scanBarcodesTask =
                        new ScanBarcodeTask(dw.ID, Enumerable.Repeat(true, dw.SlotCount).ToArray(), afterErrorClearing) { IsCheckingDrawerState = true };

                    var scanBarcodeCommand = new ScanBarcodeCommand(_hardwareInfo.HandModule, _hardwareInfo.BarcodeScannerModule,
                        scanBarcodesTask, dw, _normalOperator, _barcodesTracker, _cacheService, _logger);

                    // Blocks until this drawer's scan finishes, so drawers are scanned strictly
                    // one after another in DrawerModules order.
                    scanBarcodeCommand.RunAsync().GetAwaiter().GetResult();
                    // Results are keyed by drawer name, so two drawers with the same name would
                    // leave only the later result.
                    barcodeInfo[dw.Name] = scanBarcodeCommand.CommandTask.Result;
                }

                scannedBarcodes = barcodeInfo;
            }
            catch (Exception e)
            {
                // The exception is logged and rethrown, so the caller gets no response code and no
                // out value.
                _logger.LogException("Couldn't perform scan all barcodes operation.", e);
                throw;
            }

            return ServiceResponseCode.Success;
        }
    }
}
