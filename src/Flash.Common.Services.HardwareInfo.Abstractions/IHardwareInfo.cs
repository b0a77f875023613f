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

        IReadOnlyList<IModule> AllModules { get; }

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
    /// One holder at a time works with the modules; disposing what Lock gives releases them. The lock is re-entrant for
    /// the thread holding it through Lock (the operator's notifications take it again inside a drawer command the drawer
    /// service started under it); a holder through LockAsync may continue on another thread, so it does not re-enter.
    /// </summary>
    public sealed class ModulesLock
    {
        private readonly SemaphoreSlim _semaphore = new(1, 1);
        private readonly object _sync = new();
        private int _ownerThreadId;
        private int _count;

        public IDisposable Lock()
        {
            int threadId = Environment.CurrentManagedThreadId;
            lock (_sync)
            {
                if (_count > 0 && _ownerThreadId == threadId)
                {
                    _count++;
                    return new Releaser(this);
                }
            }

            _semaphore.Wait();
            return Acquired(threadId);
        }

        public async Task<IDisposable> LockAsync()
        {
            await _semaphore.WaitAsync();
            return Acquired(0);
        }

        private IDisposable Acquired(int ownerThreadId)
        {
            lock (_sync)
            {
                _ownerThreadId = ownerThreadId;
                _count = 1;
            }

            return new Releaser(this);
        }

        private void Release()
        {
            lock (_sync)
            {
                if (--_count > 0)
                {
                    return;
                }

                _ownerThreadId = 0;
            }

            _semaphore.Release();
        }

        private sealed class Releaser : IDisposable
        {
            private ModulesLock _owner;

            public Releaser(ModulesLock owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref _owner, null)?.Release();
            }
        }
    }
}
