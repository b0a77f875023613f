/*
 * Gives each instrument device a fixed ushort code. Some members carry an attribute naming a
 * compatible instrument type. Codes 16 to 19 are reserved, and numbering jumps from 20 to 32
 * before continuing to 35.
 */
using Flash.Common.Instrument;

namespace Talbetra.Flash.Driver;

public enum DeviceType : ushort
{
    Drawer1 = 1,

    [CompatibleWithInstrument(InstrumentType.AFCAIO)]
    Drawer2 = 2,

    HandX = 3,
    HandY = 4,
    HandZ = 5, 
    HandGripper = 6,
    Fill = 7,
    PrimingZ = 8,
    PrimingY = 9,
    Cycler1 = 10, 

    [CompatibleWithInstrument(InstrumentType.AFCAIO)]
    Cycler2 = 11,
    
    Clamping1 = 12,

    [CompatibleWithInstrument(InstrumentType.AFCAIO)]
    Clamping2 = 13,
    LedDisk = 14,
    CamDisk = 15,

    Reserved_0x10 = 16,
    Reserved_0x11 = 17,
    Reserved_0x12 = 18,
    Reserved_0x13 = 19,
    LedDriver = 20,

    InstrumentControl = 32,

    DrawerUnit1 = 33,
    DrawerUnit2 = 34,
    TwoStateArmBase = 35,
}
