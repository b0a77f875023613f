/*
 * Names the sequences the barcode scanner module loads; only Scan.
 */
namespace Flash.Module.BarcodeScanner.Core.Enums
{
    public enum BarcodeScanSequence
    {
        Scan
    }
}
