using Flash.DataModel.Modules;
using Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Abstractions;
using Flash.Module.Common;
using Flash.Module.Common.States;
using Talbetra.Flash.Driver.Utility;

namespace Flash.Module.BarcodeScanner.Abstractions
{
    /// <summary>
    /// The barcode scanner module: it scans the barcodes of the plate in front of it.
    /// </summary>
    public interface IBarcodeScannerModule : IModule<ModuleState>, IModuleWithSequence, ISelfTestModule
    {
        event OneValueEventHandler<string> BarcodeScanned;

        IBarcodeScanner Scanner { get; set; }

        void Initialize();

        /// <summary>
        /// Scans; the barcode is the one read in the region asked for. Returns whether one was read.
        /// </summary>
        bool Scan(out string barcode, ScanRegion region = ScanRegion.UpperRegionOnly);

        /// <summary>
        /// Scans; the barcodes are the upper region's, then the lower region's.
        /// </summary>
        void Scan(out string[] barcodes);

        void ShutDown();
    }

    /// <summary>
    /// Where on the plate the barcode is read: the upper region only, or the lower one (two or three slots high).
    /// </summary>
    public enum ScanRegion
    {
        UpperRegionOnly,
        TwoSlots,
        ThreeSlots
    }
}
