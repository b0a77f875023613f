/*
 * Translates plate positions into HandSequence values by building the member name as a string and
 * parsing it. Module IDs and drawer slots are zero-based here but one-based in the enum names, so
 * each is incremented. Drawer positions are cast to PlatePositionAtDrawer and handled by the
 * overloads at the bottom. HandSequence member names must keep matching these strings.
 */
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;

namespace Flash.Module.Hand;

public static class PlatePositionToHandSequence
{
    public static HandSequence ToRetrieveSequence(this PlatePosition positionFrom)
    {
        switch (positionFrom.Module.ModuleType)
        {
            case ModuleType.Cycler:
                var cyclerId = positionFrom.Module.ID + 1;
                var sequenceName = $"RetrieveFromCycler{cyclerId}";
                // Enum.Parse throws ArgumentException when no member matches, e.g. cycler ID 2
                // gives RetrieveFromCycler3, which is not defined.
                return (HandSequence)Enum.Parse(typeof(HandSequence), sequenceName);
            case ModuleType.Imager:
                return HandSequence.RetrieveFromImager;
            case ModuleType.PrimerRoller:
                return HandSequence.RetrieveFromPrimerRoller;
            case ModuleType.Drawer:
                // The cast throws InvalidCastException if a drawer position is not a
                // PlatePositionAtDrawer; it also makes the call below bind to the drawer overload
                // instead of this method.
                var plateAtDrawerFrom = (PlatePositionAtDrawer)positionFrom;

                return plateAtDrawerFrom.ToRetrieveSequence();
        }

        // Reached for any module type not listed in the switch.
        throw new InvalidOperationException($"Conversion from '{positionFrom}' to hand sequence is not supported");
    }

    internal static HandSequence ToScanSequence(this PlatePositionAtDrawer to)
    {
        // Example: drawer ID 1, slot 3 becomes ScanDrawer2Slot4; slot 4 would produce
        // ScanDrawer2Slot5 and make FromString throw.
        var drawerName = to.Module.ID + 1;
        var slotName = to.DrawerSlot + 1;
        var sequenceName = $"ScanDrawer{drawerName}Slot{slotName}";
        return FromString(sequenceName);
    }

    internal static HandSequence ToStoreSequence(this PlatePosition positionTo)
    {
        switch (positionTo.Module.ModuleType)
        {
            case ModuleType.Cycler:
                var cyclerId = positionTo.Module.ID;
                return FromString($"StoreToCycler{cyclerId + 1}");
            case ModuleType.Imager:
                return HandSequence.StoreToImager;
            case ModuleType.PrimerRoller:
                return HandSequence.StoreToPrimerRoller;
            case ModuleType.Drawer:
                var plateAtDrawerTo = (PlatePositionAtDrawer)positionTo;
                return plateAtDrawerTo.ToStoreSequence();
        }

        throw new InvalidOperationException($"Conversion from '{positionTo}' to hand sequence is not supported");
    }

    private static HandSequence FromString(string name)
    {
        return (HandSequence)Enum.Parse(typeof(HandSequence), name);
    }

    private static HandSequence ToRetrieveSequence(this PlatePositionAtDrawer from)
    {
        var drawerName = from.Module.ID + 1;
        var slotName = from.DrawerSlot + 1;
        var sequenceName = $"RetrieveFromDrawer{drawerName}Slot{slotName}";
        return FromString(sequenceName);
    }

    private static HandSequence ToStoreSequence(this PlatePositionAtDrawer to)
    {
        var drawerName = to.Module.ID + 1;
        var slotName = to.DrawerSlot + 1;
        var sequenceName = $"StoreToDrawer{drawerName}Slot{slotName}";
        return FromString(sequenceName);
    }
}
