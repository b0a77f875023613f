namespace Talbetra.Flash.Driver.Illuminator;

/// <summary>
/// Kinds of illuminator: two hardware LED drivers plus two simulated counterparts.
/// </summary>
public enum IlluminatorTypes
{
    /// <summary>
    ///     LED with original Teldedex HiPower Driver
    /// </summary>
    TeldedexHiPowerLed,

    /// <summary>
    ///     LED with new HMI driver from Teldedex (LED v.2)
    /// </summary>
    TeldedexHmiLed,

    /// <summary>
    ///     Simulation LED
    /// </summary>
    LEDSimulation,

    /// <summary>
    ///     HMI Simulation LED
    /// </summary>
    HmiSimulation
}
