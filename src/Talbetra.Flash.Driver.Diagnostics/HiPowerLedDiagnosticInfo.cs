/*
 * Diagnostics of an LED: power output, current and temperature, each given as text.
 */
namespace Talbetra.Flash.Driver.Diagnostics;

public class HiPowerLedDiagnosticInfo : DiagnosticInfo
{
    public string PowerOutputInfo { get; set; }

    public string CurrentInfo { get; set; }

    public string TemperatureInfo { get; set; }
}
