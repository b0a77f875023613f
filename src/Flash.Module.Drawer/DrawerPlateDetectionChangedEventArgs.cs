/*
 * Immutable event data naming a slot index and whether a plate is now present; ToString gives a
 * compact log form.
 */
namespace Flash.Module.Drawer;

public class DrawerPlateDetectionChangedEventArgs
{
    public DrawerPlateDetectionChangedEventArgs(int slot, bool platePresent)
    {
        Slot = slot;
        PlatePresent = platePresent;
    }

    public bool PlatePresent { get; }
    public int Slot { get; }

    public override string ToString() => $"PlateDetectionChanged, slot={Slot} plate_present={PlatePresent}";
}
