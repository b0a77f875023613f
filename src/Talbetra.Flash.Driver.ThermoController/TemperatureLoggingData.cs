namespace Talbetra.Flash.Driver.ThermoController;

/// <summary>
///     The temperatures (deg C) the cycler reports each second of its duty: the left and right sensors 0 to 2.
/// </summary>
public class TemperatureLoggingData
{
    /// <summary>
    ///     Minutes of duty of the cycler.
    /// </summary>
    public uint DutyMinutes { get; set; }

    /// <summary>
    ///     Second within the minute of duty.
    /// </summary>
    public byte DutyCounter { get; set; }

    public float TemperatureL0 { get; set; }

    public float TemperatureL1 { get; set; }

    public float TemperatureL2 { get; set; }

    public float TemperatureR0 { get; set; }

    public float TemperatureR1 { get; set; }

    public float TemperatureR2 { get; set; }
}
