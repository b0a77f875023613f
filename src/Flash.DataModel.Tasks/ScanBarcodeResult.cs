/*
 * Result of scanning one drawer slot: the slot number, the barcode read and the error code. It can
 * also record whether a top seal was detected. Only TopSealExist can be given after construction,
 * through an object initializer.
 */
using Flash.Common.ServiceResponse;

namespace Flash.DataModel.Tasks;

public sealed class ScanBarcodeResult
{
    public ScanBarcodeResult(ServiceResponseCode errorCode, string barcode, int drawerSlot)
    {
        ErrorCode = errorCode;
        Barcode = barcode;
        DrawerSlot = drawerSlot;
    }

    public int DrawerSlot { get; }

    public string Barcode { get; }

    public ServiceResponseCode ErrorCode { get; }

    /// <summary>
    /// Stays null unless an initializer sets it, which separates a seal check that wasn't done from
    /// a true or false answer.
    /// </summary>
    public bool? TopSealExist { get; init; } = null;

    /// <summary>
    /// TopSealExist is left out of this text.
    /// </summary>
    public override string ToString() => $"{nameof(DrawerSlot)}: {DrawerSlot}, " +
                                         $"{nameof(Barcode)}: {Barcode}, " +
                                         $"{nameof(ErrorCode)}: {ErrorCode}";
}
