/*
 * Tracks in memory where each plate barcode is, using one map from drawer slot to barcode and one
 * from module name to the plate that module reports. Every read and write takes the one lock, and
 * because the lock is reentrant, ReportPlatePosition can call PlateLeftModule while holding it.
 * Reporting a plate into a module first drops it from every module, so a barcode sits in at most
 * one module. The drawer map keeps the slot assignment, and IsPlateInDrawer combines both maps.
 */
using System.Collections.Generic;
using System.Linq;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.Storages.PlateStore.Abstractions;

namespace Flash.Storages.PlateStore.Core
{
    /// <summary>
    /// Keeps in memory the barcode assigned to each drawer slot and the plate each other module holds.
    /// Drawer positions are made with the instrument's modules it is given (a drawer is found by its ID), and a
    /// thermocycler is told by its name; without the built instrument's modules no drawer position is found.
    /// </summary>
    public sealed class BarcodesTracker : IBarcodesTracker
    {
        private readonly IReadOnlyList<IModule> _modules;
        private readonly Dictionary<(int DrawerId, int SlotIndex), string> _drawerBarcodes = new();
        private readonly Dictionary<string, IPlateInfo> _modulePlates = new();
        private readonly object _sync = new();

        public BarcodesTracker(IEnumerable<IModule> modules)
        {
            _modules = modules.ToList();
        }

        public string GetPlateBarcodeAt(int drawerId, int slotIndex)
        {
            lock (_sync)
            {
                // An unassigned slot gives null.
                return _drawerBarcodes.GetValueOrDefault((drawerId, slotIndex));
            }
        }

        public void SetPlateBarcodeAt(int drawerId, int slotIndex, string barcode)
        {
            lock (_sync)
            {
                _drawerBarcodes[(drawerId, slotIndex)] = barcode;
            }
        }

        public PlatePositionAtDrawer SearchBarcodeInDrawer(string barcode)
        {
            if (string.IsNullOrEmpty(barcode))
            {
                return null;
            }

            lock (_sync)
            {
                // Among the slots holding the barcode, a slot whose drawer ID matches no drawer
                // module is skipped. The first remaining one is returned, or null when none is
                // left.
                return _drawerBarcodes.Where(p => p.Value == barcode)
                    .Select(p => (Drawer: _modules.FirstOrDefault(m => m.ModuleType == ModuleType.Drawer && m.ID == p.Key.DrawerId), p.Key.SlotIndex))
                    .Where(p => p.Drawer != null)
                    .Select(p => new PlatePositionAtDrawer(p.Drawer, p.SlotIndex))
                    .FirstOrDefault();
            }
        }

        public bool IsPlateInDrawer(string barcode)
        {
            // True only when the barcode is assigned to a slot and no module reports holding it,
            // so a plate taken out to another module is not counted as in the drawer.
            return SearchBarcodeInDrawer(barcode) != null && GetModuleWithPlate(barcode) == null;
        }

        public void ReportPlatePosition(string moduleName, IPlateInfo plateInfo)
        {
            lock (_sync)
            {
                // Clearing the barcode from all modules first keeps a plate in one module at a
                // time. Whatever plate the reported module held before is overwritten.
                PlateLeftModule(plateInfo.Barcode);
                _modulePlates[moduleName] = plateInfo;
            }
        }

        public void PlateLeftModule(string barcode)
        {
            lock (_sync)
            {
                // The names are copied to a list first, because removing from a dictionary while
                // enumerating it throws.
                foreach (var moduleName in _modulePlates.Where(p => p.Value.Barcode == barcode).Select(p => p.Key).ToList())
                {
                    _modulePlates.Remove(moduleName);
                }
            }
        }

        public string GetModuleWithPlate(string barcode)
        {
            lock (_sync)
            {
                // The default pair has a null key, so a barcode held by no module gives null.
                return _modulePlates.FirstOrDefault(p => p.Value.Barcode == barcode).Key;
            }
        }

        public IPlateInfo GetPlateInfo(string moduleName)
        {
            lock (_sync)
            {
                return _modulePlates.GetValueOrDefault(moduleName);
            }
        }

        public bool IsPlateInTcModule(string barcode)
        {
            var moduleName = GetModuleWithPlate(barcode);
            // The module holding the plate is matched by name against the thermocycler modules.
            return moduleName != null && _modules.Any(m => m.ModuleType == ModuleType.Thermocycler && m.Name == moduleName);
        }

        public void ClearAll()
        {
            lock (_sync)
            {
                _drawerBarcodes.Clear();
                _modulePlates.Clear();
            }
        }
    }
}
