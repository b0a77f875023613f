/*
 * Builds a heartbeat snapshot of the drawers. For each drawer module it records whether the drawer
 * is externally booked and which plate Uuid the plate repository places in each slot.
 */
using System.Collections.Generic;
using System.Linq;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.Modules;
using Flash.Features.Business.LabAutomation.Abstractions.Models;
using Flash.Module.Drawer;
using Flash.Storages.PlateStore.Abstractions;

namespace Flash.Features.Business.LabAutomation.Core.HeartBeat;

public class InstrumentHealthStatusService : IInstrumentHealthStatusService
{
    private readonly IHardwareInfo _hardwareInfo;
    private readonly IFlashPlateInfoRepository _plateInfoRepository;

    public InstrumentHealthStatusService(
        IHardwareInfo hardwareInfo, 
        IFlashPlateInfoRepository plateInfoRepository)
    {
        _hardwareInfo = hardwareInfo;
        _plateInfoRepository = plateInfoRepository;
    }

    public InstrumentState GetInstrumentStatus()
    {
        return new InstrumentState
        {
            Drawers = GetDrawersState()
        };
    }

    private Dictionary<string, DrawerState> GetDrawersState()
    {
        Dictionary<string, DrawerState> drawersState = new Dictionary<string, DrawerState>();
        // Drawers are keyed by Name through Dictionary.Add, so two modules with the same name make
        // this throw ArgumentException.
        foreach (IDrawerModule drawerModule in _hardwareInfo.DrawerModules)
        {
            var drawerState = new DrawerState(drawerModule.IsExternallyBooked);
            for (int i = 0; i < drawerModule.Slots.Count; i++)
            {
                // The repository is queried by module ID and loop position, while the stored key
                // is the slot's own SlotIndex.
                var plate = _plateInfoRepository.GetPlateInfoByLocalization(drawerModule.ID, i);
                if (plate is not null)
                {
                    drawerState.PlatesInSlots.Add(drawerModule.Slots[i].SlotIndex, plate.Uuid);
                }
            }

            drawersState.Add(drawerModule.Name, drawerState);
        }

        return drawersState;
    }

    /// <summary>
    /// Healthy means every non-Vspin module is unfaulted and at least one Vspin module is
    /// unfaulted; with no Vspin modules, Any is false and the result is unhealthy.
    /// </summary>
    private bool IsInstrumentHealthy()
    {
        return _hardwareInfo.AllModules.Where(module => module.ModuleType != ModuleType.Vspin)
                   .All(module => module.IsFaulted is false) &&
               _hardwareInfo.AllModules.Where(module => module.ModuleType == ModuleType.Vspin)
                   .Any(module => module.IsFaulted is false);
    }
}
