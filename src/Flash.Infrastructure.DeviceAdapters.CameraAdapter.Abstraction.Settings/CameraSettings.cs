using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Settings;

public enum CameraTypes
{
    Simulator,
    SpinCamera
}

/// <summary>
///     Kind of a camera parameter (its GenICam interface).
/// </summary>
public enum CameraInterfaceParam
{
    IBoolean,
    IEnumeration,
    IFloat,
    IInteger,
    IString
}

/// <summary>
///     Settings of the imager's camera; <see cref="Type" /> selects the driver. The TCP settings are those of the
///     SpinCamera service.
/// </summary>
public class CameraSettings
{
    [JsonConverter(typeof(StringEnumConverter))]
    public CameraTypes Type { get; set; }

    public int BitPerPixel { get; set; }

    public int MaxWidth { get; set; }

    public int MaxHeight { get; set; }

    /// <summary>
    ///     Parameters set on the camera when it starts.
    /// </summary>
    public List<CameraInitParameter> InitParameters { get; set; }

    public string TCPServiceName { get; set; }

    public string TCPServerIP { get; set; }

    public int TCPServerPort { get; set; }

    /// <summary>
    ///     In milliseconds.
    /// </summary>
    public int ParameterTimeout { get; set; }

    public int InitConnectTimeoutMilliseconds { get; set; }

    public int RetryConnectionMilliseconds { get; set; }
}

public class CameraInitParameter
{
    /// <summary>
    ///     A <see cref="CameraInterfaceParam" /> name.
    /// </summary>
    public string Interface { get; set; }

    public string Name { get; set; }

    public string Value { get; set; }
}
