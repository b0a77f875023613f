/*
 * Initializes drawer modules and drives their per-slot HMI LEDs. PerformInitialization handles one
 * drawer: it initializes the drawer and faults it if the cached latching error is not Success. It
 * then pushes each slot's cached latching error to the matching slot, and homes the drawer only
 * when the drawer-level error is Success. SetInitializationError faults every drawer at once.
 * UpdateDrawerLight sets each slot's LED from whether a plate is present and from the drawer's
 * state.
 */
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Configuration;
using Flash.DataModel.Modules;
using Flash.Features.LowLevel.ApplicationLifecycle.Core.Interfaces;
using Flash.Module.Drawer;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.LowLevel.ApplicationLifecycle.Core
{
    public class DrawerInitializer : IDrawerInitializer
    {
        private readonly ICacheService _cacheService;
        private readonly ICSWLogger _logger;

        public DrawerInitializer(IHardwareInfo hardwareInfo, ICacheService cacheService, ICSWLogger logger)
        {
            _cacheService = cacheService;
            Modules = hardwareInfo.DrawerModules;
            _logger = logger;
        }

        public IDrawerModule[] Modules { get; }

        public void PerformInitialization(IDrawerModule drawer)
        {
            // Item1 of the returned tuple holds the module settings. This first read only feeds
            // the log line, because no fault is cleared here before Initialize.
            var moduleConfiguration = _cacheService.GetDrawerModuleSettings(drawer.Name).Item1;
            var latchingError = (ServiceResponseCode)moduleConfiguration.LatchingError;

            _logger.LogInfo($"Start initializing ... {drawer.Name}, Id: {drawer.ID}, " +
                $"State before initialization - LatchingError: {latchingError}, IsFaulted: {drawer.IsFaulted}, CurrentState: {drawer.CurrentState}.");
            drawer.Initialize();

            moduleConfiguration = _cacheService.GetDrawerModuleSettings(drawer.Name).Item1;
            latchingError = (ServiceResponseCode)moduleConfiguration.LatchingError;
            if (latchingError != ServiceResponseCode.Success)
            {
                _logger.LogInfo($"{drawer.Name}, Setting state to fault due to latching error");
                drawer.SetFault(latchingError);
            }

            // Slot statuses are applied even when the drawer itself is faulted. SlotSettings[i] is
            // paired with Slots[i], so Slots needs at least as many entries as SlotSettings.
            for (var i = 0; i < moduleConfiguration.SlotSettings.Count; i++)
            {
                // check slot status and if something is wrong inform the module about it.
                var state = (ServiceResponseCode)moduleConfiguration.SlotSettings[i].LatchingError;
                _logger.LogInfo($"Checking slot {i} on {drawer.Name}, Id: {drawer.ID}, State: {state}");
                drawer.Slots[i].SetStatus(state);
            }

            // A faulted drawer is not homed, and the end log line is skipped.
            if (latchingError != ServiceResponseCode.Success)
            {
                return;
            }

            drawer.Home();

            _logger.LogInfo($"End initializing ... {drawer.Name}, Id: {drawer.ID}");
        }

        public void SetInitializationError()
        {
            foreach (var drawer in Modules)
            {
                drawer.SetFault(ServiceResponseCode.RA_ModuleInitializationFailed);
            }
        }

        public void UpdateDrawerLight()
        {
            foreach (var drawer in Modules)
            {
                for (var slotIndex = 0; slotIndex < drawer.SlotCount; slotIndex++)
                {
                    // errorCode is examined only when a plate is present.
                    var plateExistance = drawer.IsPlateExist(slotIndex, out var errorCode);
                    if (!plateExistance)
                    {
                        drawer.SetHmiLed(slotIndex, HmiLedEvent.Clear); // clear state
                        continue;
                    }

                    if (errorCode == ServiceResponseCode.Success)
                    {
                        drawer.SetHmiLed(slotIndex, HmiLedEvent.ItemInDrawer); // item in drawer
                    }
                    else if (drawer.CurrentState == DrawerModuleState.Faulted)
                    {
                        drawer.SetHmiLed(slotIndex, HmiLedEvent.Error); // error
                    }
                }
            }
        }
    }
}
