/*
 * Parameter pair naming a cartridge barcode and the target module.
 */
namespace Flash.DataModel.MechanicalTeaching;

public sealed class MoveCartridgeToCyclerParam
{
    public string Barcode { get; set; }

    public string ModuleName { get; set; }
}
