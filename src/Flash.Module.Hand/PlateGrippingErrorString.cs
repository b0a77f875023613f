/*
 * Builds readable messages for plate-gripping error codes, putting the upper-cased code name
 * before a description that names the drawer and slot.
 */
namespace Flash.Module.Hand;

public static class PlateGrippingErrorString
{
    public static string GetFriendlyErrorString(PlateGrippingErrorCode error, int drawerId, int slotId)
    {
        // Example: ToFPlatePickingError with drawer 1, slot 2 gives "TOFPLATEPICKINGERROR, picking
        // up the plate from the drawer 1 slot 2 failed due to ToF sensors reading"; the numbers
        // are printed as given.
        return error.ToString().ToUpper() + ", " + GetErrorString(error, drawerId, slotId);
    }

    private static string GetErrorString(PlateGrippingErrorCode error, int drawerId, int slotId)
    {
        switch (error)
        {
            case PlateGrippingErrorCode.None:
                return "no error occurred";
            case PlateGrippingErrorCode.ToFPlatePickingError:
                return
                    $"picking up the plate from the drawer {drawerId} slot {slotId} failed due to ToF sensors reading";
            case PlateGrippingErrorCode.ToFPlatePlacingError:
                return $"placing the plate on the drawer {drawerId} slot {slotId} failed due to ToF sensors reading";
            // Reached for values cast from integers outside the named members.
            default:
                return "no information is currently available for this error - " + error.ToString().ToUpperInvariant() +
                       " ";
        }
    }
}
