using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Flash.Common.Configuration.InstrumentSettings;
using Flash.Configuration;
using Flash.DataModel.Modules;
using Flash.Module.BarcodeScanner.Abstractions;
using Flash.Module.Drawer;
using Flash.Module.Hand;
using Flash.Module.Imager;
using Flash.Module.PrimerRoller;
using Flash.Module.Thermocycler;

namespace Flash.Common.Services.HardwareInfo.Abstractions
{
    /// <summary>
    /// The modules of the built instrument.
    /// </summary>
    public interface IModulesAccessor
    {
        IDrawerModule[] DrawerModules { get; }

        IHandModule HandModule { get; }

        IImagerModule ImagerModule { get; }

        IBarcodeScannerModule BarcodeScannerModule { get; }

        IPrimerRollerModule PrimerRollerModule { get; }

        ITCModule[] ThermoCyclerModules { get; }

        IEnumerable<IModule> AllModules { get; }

        /// <summary>
        /// The modules a plate can be left in (imager, primer/roller, thermocyclers).
        /// </summary>
        IEnumerable<IModule> ModulesWithPlate { get; }
    }

    /// <summary>
    /// The built instrument: its modules, settings and devices, and the lock its users take to work with the modules.
    /// </summary>
    public interface IHardwareInfo : IModulesAccessor
    {
        event EventHandler<DrawerButtonPressedEventArgs> DrawerButtonPressed;

        event EventHandler<DrawerPushedEventArgs> DrawerPushed;

        InstrumentSettingsJson InstrumentSettings { get; }

        SystemFeatureConfigJson SystemFeature { get; }

        ModulesLock ModulesLock { get; }

        /// <summary>
        /// Takes every module back from exclusion.
        /// </summary>
        void ClearExclusions();

        /// <summary>
        /// The serial number of each device, by device name.
        /// </summary>
        IDictionary<string, string> GetDeviceSerialNumber();

        /// <summary>
        /// The firmware version of each device, by device name.
        /// </summary>
        IDictionary<string, string> GetDeviceFirmwareVersionsByDeviceName();
    }

    /// <summary>
    /// One holder at a time works with the modules; disposing what Lock gives releases them.
    /// </summary>
    public sealed class ModulesLock
    {
        private readonly SemaphoreSlim _semaphore = new(1, 1);

        public IDisposable Lock()
        {
            _semaphore.Wait();
            return new Releaser(_semaphore);
        }

        public async Task<IDisposable> LockAsync()
        {
            await _semaphore.WaitAsync();
            return new Releaser(_semaphore);
        }

        private sealed class Releaser : IDisposable
        {
            private SemaphoreSlim _semaphore;

            public Releaser(SemaphoreSlim semaphore)
            {
                _semaphore = semaphore;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref _semaphore, null)?.Release();
            }
        }
    }
}
