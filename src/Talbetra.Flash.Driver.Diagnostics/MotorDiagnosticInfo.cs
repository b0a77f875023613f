namespace Talbetra.Flash.Driver.Diagnostics;

public class MotorDiagnosticInfo : DiagnosticInfo
{
    public string HomeStatus { get; set; }

    public double HomeFlagPosition { get; set; }

    public double HomePosition { get; set; }

    public double PositionAfterHome { get; set; }

    public double EncoderPositionAfterHome { get; set; }

    /// <summary>
    ///     Status flags of the motor, e.g. "LOWER_LIMIT_SWITCH_ACTIVATED".
    /// </summary>
    public string MotorStatus { get; set; }

    /// <summary>
    ///     Error code of the motor, "0" when there is none.
    /// </summary>
    public string MotorError { get; set; }

    public string BoardTemperatureInfo { get; set; }

    public string ExternalPowerInfo { get; set; }
}
