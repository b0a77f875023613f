using Talbetra.Flash.Driver.Diagnostics;

namespace Talbetra.Flash.Driver.Illuminator;

/// <summary>
///     Illuminator is a light-emitting diode device that is capable of displaying multiple color spectrum.
///     Spectrum range from UV, Visible, and Infrared range.
///     Illuminator's light power is controlled by duty cycles.
/// </summary>
public interface IIlluminator : IBasicDevice
{
    /// <summary>
    ///     Color of the LED. This setting is used by imaging driver to switch between
    ///     different color spectrum.
    /// </summary>
    LedColor Color { get; set; }

    /// <summary>
    ///     Total time the Illuminator at active duty in seconds.
    /// </summary>
    /// <returns>The current accumulated duty time in seconds</returns>
    uint TotalDutySeconds { get; }


    /// <summary>
    ///     Name of the LED as provided by this driver.
    /// </summary>
    string Name { get; }

    /// <summary>
    ///     Get illuminator power in watt.
    /// </summary>
    /// <remarks>
    ///     The illuminator power is calculated based on current power percentage * maximum LED power.
    /// </remarks>
    /// <returns>LED power watt</returns>
    double GetPower();

    /// <summary>
    ///     Gets the current power percentage.
    /// </summary>
    /// <returns>Power percentage of the LED</returns>
    double GetPowerPercentage();

    /// <summary>
    ///     Refresh power percentage with restored value.
    /// </summary>
    void Refresh();

    /// <summary>
    ///     Performs self test of the Illuminator.
    /// </summary>
    /// <remarks>
    ///     Safe to execute when the Illuminator is off
    /// </remarks>
    void SelfTest();

    /// <summary>
    ///     Updates the power percentage of the Illuminator.
    /// </summary>
    /// <remarks>
    ///     Cannot be executed when Illuminator is off
    /// </remarks>
    /// <param name="targetPower">
    ///     Target power expressed in percentage (0.0% - 100.0%). LED power of
    ///     0% will cause the LED to be switched off
    /// </param>
    /// <param name="ignoreMaxCurrentLimitation">
    ///     If true, ignore max current limitation and set the current to the set target,
    ///     otherwise set the current to the minimum value between max allowed current by software
    ///     and set target
    /// </param>
    void SetPowerPercentage(double targetPower, bool ignoreMaxCurrentLimitation = false);
}
