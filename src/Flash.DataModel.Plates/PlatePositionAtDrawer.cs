/*
 * Plate position in a numbered slot of a drawer module.
 */
using Flash.DataModel.Modules;

namespace Flash.DataModel.Plates;

public sealed class PlatePositionAtDrawer : PlatePosition
{
    public PlatePositionAtDrawer(IModule drawerModule, int drawerSlot)
        : base(drawerModule)
    {
        this.DrawerSlot = drawerSlot;
    }

    public int DrawerSlot { get; }

    public override string ToString() => $"Module: {this.Module.Name}, Slot: {this.DrawerSlot}";

    /// <summary>
    /// The zero-based module ID and slot become one-based: ID 0 and slot 2 give Drawer1Slot3.
    /// </summary>
    public override string GetTargetName() => $"Drawer{this.Module.ID + 1}Slot{this.DrawerSlot + 1}";
}
