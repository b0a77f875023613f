using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Abstractions.Settings;

public enum BarcodeScannerType
{
    Zebra,
    Simulator
}

/// <summary>
///     Settings of the barcode scanner; <see cref="Type" /> selects the driver.
/// </summary>
public class BarcodeScannerSetting
{
    [JsonConverter(typeof(StringEnumConverter))]
    public BarcodeScannerType Type { get; set; }
}

/// <summary>
///     Settings of the Zebra scanner (and of its simulator).
/// </summary>
public class ZebraScannerSetting : BarcodeScannerSetting
{
    /// <summary>
    ///     Time the scanner takes to decode, in milliseconds.
    /// </summary>
    public int DecodeTimeout { get; set; }
}
