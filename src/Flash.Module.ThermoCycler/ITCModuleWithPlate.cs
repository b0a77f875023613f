/*
 * Adds a check for whether a plate is present after clamping.
 */
using Flash.DataModel.Modules;

namespace Flash.Module.ThermoCycler;

public interface ITCModuleWithPlate : IModuleWithPlate
{
    bool HasPlateAfterClamp();
}
