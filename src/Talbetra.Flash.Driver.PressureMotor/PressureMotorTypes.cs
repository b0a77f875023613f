/*
 * Names the two pressure motor implementation kinds, one of them simulated.
 */
namespace Talbetra.Flash.Driver.PressureMotor;

public enum PressureMotorTypes
{
    Teldedex,
    Simulation
}
