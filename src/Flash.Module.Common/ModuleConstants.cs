/*
 * Holds shared text constants used as fault reasons.
 */
namespace Flash.Module.Common
{
    public static class FaultReasons
    {
        public const string PLATE_STUCK_IN_THERMOCYCLER =
            "Plate stuck in TC";
    }
}
