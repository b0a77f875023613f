/*
 * Gripping failures from ToF sensor readings while picking or placing; None means no error.
 */
namespace Flash.Module.Hand;

public enum PlateGrippingErrorCode
{
    None,
    ToFPlatePickingError,
    ToFPlatePlacingError,
}
