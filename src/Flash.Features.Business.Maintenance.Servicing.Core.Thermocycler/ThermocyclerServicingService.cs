/*
 * Exposes thermocycler servicing by cycler name. It keeps one ThermocycleServicingCommand in the
 * maintenance command container under that name. MovePlateToCyclerAsync creates and registers the
 * command, Heat, CancelHeat, IsHeating and the getters look it up, and ReturnPlateFromCyclerAsync
 * removes it once the plate is back. The container entry is the only state kept between calls, so
 * its presence marks a plate in servicing. A lookup that finds no command gives code 800 in Heat
 * and CancelHeat, false in IsHeating and null in the getters.
 */
using System.Linq;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Features.Business.Maintenance.Common;
using Flash.Features.Business.Maintenance.Servicing.Abstractions;
using Flash.Features.Business.Maintenance.Servicing.Core.Thermocycler.Concrete;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Module.Thermocycler;
using Flash.Storages.PlateStore.Abstractions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.Maintenance.Servicing.Core.Thermocycler
{
    public class ThermocyclerServicingService : IThermocyclerServicingService
    {
        private readonly IHardwareInfo _hardwareInfo;
        private readonly IBarcodesTracker _barcodesTracker;
        private readonly IMaintenanceCommandEvaluator _commandEvaluator;
        private readonly IMaintenanceCommandContainer _commandContainer;
        private readonly IMessageBus _messageBus;
        private readonly ICSWLogger _logger;

        public ThermocyclerServicingService(IHardwareInfo hardwareInfo, IBarcodesTracker barcodesTracker,
            IMaintenanceCommandEvaluator commandEvaluator, IMaintenanceCommandContainer commandContainer,
            IMessageBus messageBus, ICSWLogger logger)
        {
            _hardwareInfo = hardwareInfo;
            _barcodesTracker = barcodesTracker;
            _commandEvaluator = commandEvaluator;
            _commandContainer = commandContainer;
            _messageBus = messageBus;
            _logger = logger;
        }

        public async Task<ServiceResponseCode> MovePlateToCyclerAsync(string barcode, string moduleName)
        {
            // First throws for an unknown cycler name, before any check runs.
            ITCModule cycler = GetCycler(moduleName);
            var (command, process) = _commandEvaluator
                .IsNoOtherCommandRun(moduleName, nameof(ThermocycleServicingCommand))
                .IsModuleReady(cycler)
                .IsNoPlateInModule(cycler)
                .IsHandReady()
                .IsDrawerWithPlateReady(barcode)
                .CheckAndProceed(() =>
                {
                    // The command is registered before the move starts, so it can be found by name
                    // while the plate travels.
                    var servicing = new ThermocycleServicingCommand(_hardwareInfo, cycler, barcode,
                        _barcodesTracker.SearchBarcodeInDrawer(barcode), _barcodesTracker, _messageBus, _logger);
                    _commandContainer.SetCommand(servicing, moduleName);
                    return (servicing, servicing.RunAsync());
                }, out var checkResultCode);
            if (checkResultCode != ServiceResponseCode.Success)
            {
                _logger.LogWarn($"Could not store plate {barcode} in {moduleName} for servicing, check result code {checkResultCode}");
                return checkResultCode;
            }

            // After a failed store the command is removed so a new attempt can pass the checks.
            // After success it stays for heating and the return.
            await process;
            if (command.ErrorCode != ServiceResponseCode.Success)
            {
                _commandContainer.AbandonCommand<ThermocycleServicingCommand>(moduleName);
            }

            return command.ErrorCode;
        }

        public async Task<ServiceResponseCode> ReturnPlateFromCyclerAsync(string moduleName)
        {
            // This may be null. The first check then reports code 800, and the drawer check is
            // given a null position.
            var servicing = _commandContainer.GetCommand<ThermocycleServicingCommand>(moduleName);
            var process = _commandEvaluator
                .IsCommandCurrentlyProcessed(servicing, ServiceResponseCode.ModuleHasNotSetPlateState800)
                .IsHandReady()
                .IsDrawerReadyForHostingPlate(servicing?.DrawerPosition)
                .CheckAndProceed(() => servicing.IsHeating ? null : servicing.ReturnAsync(), out var checkResultCode);
            if (checkResultCode != ServiceResponseCode.Success)
            {
                return checkResultCode;
            }

            if (process is null)
            {
                return ServiceResponseCode.ModuleIsBusy850;
            }

            await process;
            // After a failed return the command stays registered, so the return can be retried.
            if (servicing.ErrorCode == ServiceResponseCode.Success)
            {
                _commandContainer.AbandonCommand<ThermocycleServicingCommand>(moduleName);
            }

            return servicing.ErrorCode;
        }

        public ServiceResponseCode Heat(string moduleName, float targetTemperature, float rampingSpeed, int duration)
        {
            var servicing = _commandContainer.GetCommand<ThermocycleServicingCommand>(moduleName);
            if (servicing is null)
            {
                return ServiceResponseCode.ModuleHasNotSetPlateState800;
            }

            // A second heat is refused while one is still running.
            if (servicing.IsHeating)
            {
                return ServiceResponseCode.ModuleIsBusy850;
            }

            servicing.StartHeating(targetTemperature, rampingSpeed, duration);
            return ServiceResponseCode.Success;
        }

        public ServiceResponseCode CancelHeat(string moduleName)
        {
            var servicing = _commandContainer.GetCommand<ThermocycleServicingCommand>(moduleName);
            if (servicing is null)
            {
                return ServiceResponseCode.ModuleHasNotSetPlateState800;
            }

            // Blocks until the heat's finally block has run. Success is returned even when no heat
            // was running, since the completed task ends the wait at once.
            servicing.CancelHeatAsync().Wait();
            return ServiceResponseCode.Success;
        }

        public bool IsHeating(string moduleName)
        {
            return _commandContainer.GetCommand<ThermocycleServicingCommand>(moduleName)?.IsHeating ?? false;
        }

        public string GetSelectedModuleName(string moduleName)
        {
            // When a command is found, its module name equals the requested name, because the
            // command was built for the cycler with that name.
            return _commandContainer.GetCommand<ThermocycleServicingCommand>(moduleName)?.ModuleName;
        }

        public string GetSelectedPlateBarcode(string moduleName)
        {
            return _commandContainer.GetCommand<ThermocycleServicingCommand>(moduleName)?.Barcode;
        }

        private ITCModule GetCycler(string moduleName)
        {
            // Matches the module name exactly, so the lookup is case-sensitive.
            return _hardwareInfo.ThermoCyclerModules.First(tc => tc.Name == moduleName);
        }
    }
}
