/*
 * Names the two thermo controller implementation kinds, one of them simulated.
 */
namespace Talbetra.Flash.Driver.ThermoController;

public enum ThermoControllerType
{
    Teldedex,
    Simulation
}
