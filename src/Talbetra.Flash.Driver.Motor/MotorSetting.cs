using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Talbetra.Flash.Driver.Motor;

/// <summary>
///     Settings of one motor (one axis of an arm). <see cref="Type" /> selects the driver.
/// </summary>
public class MotorSetting
{
    /// <summary>
    ///     Name of the motor, the one sequences use.
    /// </summary>
    public string Name { get; set; }

    [JsonConverter(typeof(StringEnumConverter))]
    public MotorTypes Type { get; set; }

    [JsonConverter(typeof(StringEnumConverter))]
    public DeviceType DeviceType { get; set; }

    /// <summary>
    ///     Travel limits, in mm for linear motors, in degree for rotational ones.
    /// </summary>
    public double MinTravel { get; set; }

    public double MaxTravel { get; set; }

    public MovementSetting Movement { get; set; } = new();

    public TravelLimitSetting ImagingTravelLimit { get; set; } = new();

    public FirmwareSetting Firmware { get; set; } = new();

    public PositionMapperSetting PositionMapper { get; set; } = new();
}

public class MovementSetting
{
    /// <summary>
    ///     Velocity and acceleration of a move that names none.
    /// </summary>
    public double Velocity { get; set; }

    public double Acceleration { get; set; }

    public double HomeVelocity { get; set; }

    public double HomeAcceleration { get; set; }
}

public class TravelLimitSetting
{
    public double LowerLimit { get; set; }

    public double UpperLimit { get; set; }
}

public class FirmwareSetting
{
    public float TravelCurrent { get; set; }

    public short HomeOffset { get; set; }
}

public class PositionMapperSetting
{
    /// <summary>
    ///     Distance (mm or degree) of one motor step.
    /// </summary>
    public double UnitPerStep { get; set; } = 1;
}
