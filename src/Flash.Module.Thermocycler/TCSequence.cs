/*
 * Lists the thermocycler sequence identifiers, from clamping and homing to cooling down.
 */
namespace Flash.Module.Thermocycler;

public enum TCSequence
{
    Clamp,
    ClampCartridge,
    UnClamp,
    Home,
    MoveToAvoidPlateCollision,
    CoolingDown,
    ShortUnClamp
}
