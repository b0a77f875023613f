using System.Globalization;
using System.Linq;

namespace Talbetra.Flash.Driver.ThermoController;

/// <summary>
///     The temperatures (deg C) of the cycler's zones when it reached its set point.
/// </summary>
public class TCFinalTemperaturesDto
{
    public float[] Temperatures { get; set; }

    public override string ToString() =>
        string.Join("/", Temperatures.Select(t => t.ToString("F1", CultureInfo.InvariantCulture)));
}
