/*
 * Before and after scan results for a slot. PlateChanged is null unless both presence results
 * exist, and otherwise is true when they differ.
 */
namespace Flash.Module.Drawer;

public class SlotSensorState
{
    public bool? BeforeHasError { get; set; }
    public bool? AfterHasError { get; set; }
    public bool? ScanResultPlatePresenceBefore { get; set; }
    public bool? ScanResultPlatePresenceAfter { get; set; }

    public bool? PlateChanged => ScanResultPlatePresenceBefore is null || ScanResultPlatePresenceAfter is null
            ? null
            : ScanResultPlatePresenceBefore.Value != ScanResultPlatePresenceAfter.Value;
}
