using Flash.DataModel.Profile;

namespace Flash.Module.Thermocycler.FunctionalFeatures;

/// <summary>
/// Registered as a singleton, so one instance and its temperature limits serve every thermocycler
/// module.
/// </summary>
public interface IOverUndershootFunction
{
    /// <summary>
    /// Based on application and cartridge specific profile, it'll build a new profile including over/undershoot
    /// </summary>
    IReadOnlyList<ThermocycleProfileCycling> GetCyclesWithOverUndershoot(IReadOnlyList<ThermocycleProfileCycling> cycles);


    /// <summary>
    /// Minimal temperature possible 
    /// </summary>
    float MinAmbientTemperature { get; }
}
