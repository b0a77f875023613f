using Flash.DataModel.Modules;

namespace Flash.DataModel.Plates;

/// <summary>
/// Where a plate is (or goes): a module. Drawers add the slot (<see cref="PlatePositionAtDrawer"/>).
/// </summary>
public class PlatePosition
{
    public PlatePosition(IModule module)
    {
        this.Module = module;
    }

    public IModule Module { get; }

    public override string ToString() => $"Module: {this.Module.Name}";

    /// <summary>
    /// The target's name in the hand's sequence and teaching keys, e.g. RetrieveFrom{Imager}, StoreTo{Cycler1}.
    /// </summary>
    public virtual string GetTargetName() =>
        this.Module.ModuleType == ModuleType.Thermocycler ? $"Cycler{this.Module.ID + 1}" : this.Module.ModuleType.ToString();
}
