/*
 * Names the two two-state actuator implementation kinds, one of them simulated.
 */
namespace Talbetra.Flash.Driver.TwoStateActuator;

public enum TwoStateTypes
{
    Teldedex,
    Simulation
}
