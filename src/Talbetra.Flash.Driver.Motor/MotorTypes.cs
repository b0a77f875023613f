/*
 * Names the two motor implementation kinds, one of them a simulation.
 */
namespace Talbetra.Flash.Driver.Motor;

public enum MotorTypes
{
    Teldedex,
    Simulation
}
