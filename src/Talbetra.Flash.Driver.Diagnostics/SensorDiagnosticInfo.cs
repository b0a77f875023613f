/*
 * Diagnostics of a sensor: whether a plate is seen, and its colour as text.
 */
namespace Talbetra.Flash.Driver.Diagnostics;

public class SensorDiagnosticInfo : DiagnosticInfo
{
    public bool PlateDetected { get; set; }

    public string PlateRgb { get; set; }
}
