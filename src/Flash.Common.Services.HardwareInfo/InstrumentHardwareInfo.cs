/*
 * Exposes the modules the instrument builder produced; the constructor reads them once. The
 * instrument and feature settings are fetched from the cache on every access. Drawer events are
 * relayed through this object's own events. The module lists are rebuilt on each read. The device
 * queries gather device info across all modules and drop repeated identifiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flash.Common.Configuration.InstrumentSettings;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Configuration;
using Flash.DataModel.Modules;
using Flash.Features.LowLevel.InstrumentBuilder.Abstractions;
using Flash.Module.BarcodeScanner.Abstractions;
using Flash.Module.Drawer;
using Flash.Module.Hand;
using Flash.Module.Imager;
using Flash.Module.PrimerRoller;
using Flash.Module.Thermocycler;
using Flash.Storages.Cache.Abstractions;

namespace Flash.Common.Services.HardwareInfo
{
    /// <summary>
    /// The instrument the builder built, as its users see it.
    /// </summary>
    public sealed class InstrumentHardwareInfo : IHardwareInfo
    {
        private readonly ICacheService _cacheService;

        public InstrumentHardwareInfo(IInstrumentModules modules, ICacheService cacheService)
        {
            _cacheService = cacheService;
            DrawerModules = modules.Drawers;
            HandModule = modules.Hand;
            ImagerModule = modules.Imager;
            BarcodeScannerModule = modules.BarcodeScanner;
            PrimerRollerModule = modules.PrimerRoller;
            ThermoCyclerModules = modules.TCModules;

            // Each drawer's events are forwarded with the drawer as sender. Handlers attached here
            // after construction still receive them, because the lambdas read the event field at
            // the moment they are raised.
            foreach (var drawer in DrawerModules)
            {
                drawer.DrawerButtonPressed += (sender, args) => DrawerButtonPressed?.Invoke(sender, args);
                drawer.DrawerPushed += (sender, args) => DrawerPushed?.Invoke(sender, args);
            }
        }

        public event EventHandler<DrawerButtonPressedEventArgs> DrawerButtonPressed;

        public event EventHandler<DrawerPushedEventArgs> DrawerPushed;

        public IDrawerModule[] DrawerModules { get; }

        public IHandModule HandModule { get; }

        public IImagerModule ImagerModule { get; }

        public IBarcodeScannerModule BarcodeScannerModule { get; }

        public IPrimerRollerModule PrimerRollerModule { get; }

        public ITCModule[] ThermoCyclerModules { get; }

        /// <summary>
        /// Builds a new list on every read, in this order: hand, imager, primer/roller, barcode
        /// scanner, drawers, thermocyclers.
        /// </summary>
        public IReadOnlyList<IModule> AllModules =>
            new IModule[] { HandModule, ImagerModule, PrimerRollerModule, BarcodeScannerModule }
                .Concat(DrawerModules)
                .Concat(ThermoCyclerModules)
                .ToList();

        /// <summary>
        /// Yields the primer/roller module followed by every thermocycler.
        /// </summary>
        public IEnumerable<IModule> ModulesWithPlate => new IModule[] { PrimerRollerModule }.Concat(ThermoCyclerModules);

        public InstrumentSettingsJson InstrumentSettings => _cacheService.GetInstrumentSettingsJson();

        public SystemFeatureConfigJson SystemFeature =>
            _cacheService.GetConfigCacheItem<SystemFeatureConfigJson>(ConfigCacheKey.SystemFeature);

        public ModulesLock ModulesLock { get; } = new();

        public void ClearExclusions()
        {
            foreach (var module in AllModules)
            {
                // Goes through AllModules, so drawers and thermocyclers are included too.
                module.SetExcluded(false);
            }
        }

        public IDictionary<string, string> GetDeviceSerialNumber()
        {
            // Keyed by device identifier. Devices has already removed repeated identifiers, so
            // ToDictionary does not throw on an identifier reported by two modules.
            return Devices().ToDictionary(device => device.Identifier, device => device.SerialNumber);
        }

        public IDictionary<string, string> GetDeviceFirmwareVersionsByDeviceName()
        {
            // A device with no version maps to null instead of being left out.
            return Devices().ToDictionary(device => device.Identifier, device => device.Version?.ToString());
        }

        private IEnumerable<Flash.DataModel.DeviceBasicInfo> Devices()
        {
            // DistinctBy keeps the first device seen for each identifier, in AllModules order. A
            // device reported by both the hand and a drawer is therefore taken from the hand.
            return AllModules.SelectMany(module => module.GetDevicesInfo()).DistinctBy(device => device.Identifier);
        }
    }
}
