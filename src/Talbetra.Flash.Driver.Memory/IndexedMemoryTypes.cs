/*
 * Selects between two EEPROM-backed indexed memory kinds, one of them simulated.
 */
namespace Talbetra.Flash.Driver.Memory;

public enum IndexedMemoryTypes
{
    TeldedexEEPROM,
    SimulatedEEPROM
}
